/*
 * Runs one path of the compiled PLC instruction stream, starting at a given index, and changes
 * virtual memory as it goes. Each step works out power flow from the loaded logic result and the
 * active gate. The gate is the innermost MC level, or the STL block gate while inside STL. For
 * pulse-execution instructions, that power flow becomes an edge through EvaluateEdge. The step
 * then dispatches on the opcode. The logic result, the block and branch stacks, the CALL, FOR and
 * MC stacks, and the STL state are all locals of this call. Interrupt enabling is written straight
 * into _interruptsEnabled. The path ends at END/FEND, at IRET, at a depth or pointer limit, or by
 * running past the last instruction. An exception is thrown if the step budget runs out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DorleRio.PlcStudio.Application;
using DorleRio.PlcStudio.Compiler;

namespace DorleRio.PlcStudio.Runtime.VirtualPlc;

/// <summary>
/// Executes the compiler-owned PLC IL1/IL2 execution model against virtual memory.
/// The executor keeps immutable per-program metadata separate from scan-time state.
/// </summary>
internal sealed partial class VirtualPlcProgramExecutor
{
 /// <summary>
 /// Interprets one PLC instruction stream from the given start index until END/FEND,
 /// IRET or the end of the program.
 /// </summary>
 private void ExecuteProgramPath(
  VirtualPlcMemory memory,
  double elapsedMs,
  VirtualPlcHighSpeedCounterBank highSpeedCounters,
  Action<DateTime> rtcSetter,
  IVirtualPlcCommunicationRuntime communicationRuntime,
  int startPc,
  bool interruptRoutine)
 {
  // The accumulator holds the current rung result. hasAccumulator tells "nothing loaded yet" apart
  // from a false result. With nothing loaded, AND-type steps start from true, OR-type steps start
  // from false, and LD-type steps have nothing to save. Power flow is false until something is
  // loaded.
  bool accumulator=false;
  bool hasAccumulator=false;
  // Each LD-type instruction pushes the block it interrupts, so ANB and ORB can later combine it
  // with the current block. mpsStack is separate and is used only by MPS, MRD and MPP.
  Stack<bool> logicBlocks=new();
  Stack<bool> mpsStack=new();
  // A CALL frame keeps the return index and the caller's logic state. A FOR frame keeps the body
  // start and the repeats still to run. mcGates keeps one gate value per open MC level.
  Stack<CallFrame> callStack=new();
  Stack<ForFrame> forLoops=new();
  Stack<bool> mcGates=new();
  // stlBits holds the state bits of the current STL block. stl marks that execution is inside an
  // STL area. While stl is set, stlGate replaces the MC gate completely.
  List<BitOperand> stlBits=new(MaxStlMergeCount);
  bool stl=false,stlGate=true;
  // scanProgramSteps counts every executed step, including steps repeated by CJ, FOR/NEXT and
  // CALL. A backward jump that never ends therefore still reaches the guard.
  int pc=startPc,scanProgramSteps=0;
  // EI and DI update this copy and the field together. So the later writes at IRET and after the
  // loop store the value the field already holds.
  bool interrupts=_interruptsEnabled;
  // Leaving the valid index range ends the path normally. Running past the last instruction is the
  // usual way out.
  while(pc>=0 && pc<_instructions.Length)
  {
   // M8067 is written before the throw, so memory already shows it when the exception reaches the
   // caller.
   if(++scanProgramSteps>MaxScanInstructionSteps)
   {
    memory.SetM(8067,true);
    throw new InvalidOperationException($"扫描执行超过 {MaxScanInstructionSteps} 条指令，位置 {pc}。");
   }
   Instruction instr=_instructions[pc];
   // next defaults to the following instruction. Only jump, call, return, STL and loop opcodes
   // change it.
   int next=pc+1;
   // Outside STL, the innermost MC gate decides, and the gate is open when no MC is active. Inside
   // STL, only stlGate counts and any MC gates are ignored.
   bool gateOpen=!stl ? (mcGates.Count==0 || mcGates.Peek()) : stlGate;
   // Power flow needs a loaded, true result and an open gate. Because the MC gate value was itself
   // derived from power flow, nested areas multiply.
   bool powerFlow=hasAccumulator&&accumulator&&gateOpen;
   // For pulse-execution forms, EvaluateEdge is called on every step that reaches the instruction,
   // using Application state at the instruction's OffsetBytes. Its stored state therefore follows
   // power flow even on steps where the instruction does nothing.
   bool pulseExecution=instr.IsPulseExecution
    ? EvaluateEdge(instr.OffsetBytes,EdgeStateKind.Application,powerFlow,true)
    : powerFlow;
   // Most function instructions run only when pulseExecution is true. Handlers passed powerFlow or
   // pulseExecution, often with elapsedMs, are called on every pass, so they also see the off
   // state.
   switch(instr.Code)
   {
    // Returning here skips the write-back after the loop. Inside an interrupt routine, END/FEND
    // raise M8066, which IRET does not do.
    case RuntimeOp.End:
    case RuntimeOp.Fend:
     if(interruptRoutine) memory.SetM(8066,true);
     return;
    // An unresolved pointer raises M8065 and execution simply continues with the next instruction.
    // The logic state carries across the jump unchanged.
    case RuntimeOp.Cj:
     if(pulseExecution)
     {
      if(_pointerTargets.TryGetValue(instr.Pointer,out int target)) next=target;
      else memory.SetM(8065,true);
     }
     break;
    // Pointer 63 and nesting at MaxCallStackDepth both raise M8067 and end the whole path, not
    // just the call. A pointer with no target raises M8065 and execution continues.
    case RuntimeOp.Call:
     if(pulseExecution)
     {
      if(instr.Pointer==63)
      {
       memory.SetM(8067,true);
       return;
      }
      if(callStack.Count>=MaxCallStackDepth)
      {
       memory.SetM(8067,true);
       return;
      }
      if(_pointerTargets.TryGetValue(instr.Pointer,out int callTarget))
      {
       // The frame stores the index after CALL together with the caller's accumulator and both
       // stacks. The state is then reset so the subroutine starts with nothing loaded.
       callStack.Push(new CallFrame(next,accumulator,hasAccumulator,CaptureStack(logicBlocks),CaptureStack(mpsStack)));
       logicBlocks.Clear();
       mpsStack.Clear();
       accumulator=false;
       hasAccumulator=false;
       next=callTarget;
      }
      else memory.SetM(8065,true);
     }
     break;
    // SRET does not test power flow. With no open CALL it raises M8066 and ends the path. MC
    // gates, FOR frames and STL state are not in the frame, so they carry over from the
    // subroutine.
    case RuntimeOp.Sret:
     if(callStack.Count==0)
     {
      memory.SetM(8066,true);
      return;
     }
     CallFrame frame=callStack.Pop();
     accumulator=frame.Accumulator;
     hasAccumulator=frame.HasAccumulator;
     // The caller's stacks replace whatever the subroutine left on them.
     logicBlocks=RestoreStack(frame.LogicBlockStack);
     mpsStack=RestoreStack(frame.MpsStack);
     next=frame.ReturnIndex;
     break;
    // IRET ends the path regardless of power flow. Outside an interrupt routine it raises M8066.
    // Because it returns before the end of the method, an interrupt routine closed by IRET never
    // gets the final M8066.
    case RuntimeOp.Iret:
     if(!interruptRoutine) memory.SetM(8066,true);
     _interruptsEnabled=interrupts;
     return;
    // EI and DI act unconditionally and immediately on the shared field.
    case RuntimeOp.Ei:
     interrupts=true;
     _interruptsEnabled=interrupts;
     break;
    case RuntimeOp.Di:
     interrupts=false;
     _interruptsEnabled=interrupts;
     break;
    case RuntimeOp.Wdt:
     // The virtual CPU keeps no watchdog timer; the scan guard above counts instructions, not time,
     // so WDT has nothing to refresh.
     break;
    // MC pushes the current power flow as the new gate and writes it to its bit. Inside a closed
    // outer area, power flow is false, so the inner level is closed too. Exceeding
    // MaxMasterControlDepth raises M8067 and ends the path.
    case RuntimeOp.Mc:
     if(mcGates.Count>=MaxMasterControlDepth)
     {
      memory.SetM(8067,true);
      return;
     }
     bool mcGate=powerFlow;
     WriteBit(memory,instr.Bit,mcGate);
     mcGates.Push(mcGate);
     accumulator=mcGate;
     hasAccumulator=true;
     break;
    // MCR closes one level without checking power flow. With no level open it does nothing.
    case RuntimeOp.Mcr:
     if(mcGates.Count>0) mcGates.Pop();
     break;
    // A run of consecutive STL instructions forms one block, and next skips past the whole run.
    // For example, STL S20 then STL S21, with S20 on and S21 off, gives a closed gate and advances
    // two instructions. A run longer than MaxStlMergeCount is split, and the rest starts a new
    // block on the next pass.
    case RuntimeOp.Stl:
     stl=true;
     stlBits.Clear();
     int stlIndex=pc;
     while(stlIndex<_instructions.Length && _instructions[stlIndex].Code==RuntimeOp.Stl && stlBits.Count<MaxStlMergeCount)
     {
      stlBits.Add(_instructions[stlIndex].Bit);
      stlIndex++;
     }
     stlGate=stlBits.Count>0 && stlBits.All(bit => ReadBit(memory,bit));
     accumulator=stlGate;
     hasAccumulator=true;
     next=stlIndex;
     break;
    // RET leaves the STL area, so the gate comes from the MC stack again.
    case RuntimeOp.Ret:
     stl=false;
     stlGate=true;
     stlBits.Clear();
     break;
    // FOR tests the loaded result directly, not the MC or STL gate. A count of zero or less jumps
    // to TargetIndex when one is set; otherwise execution falls into the body.
    case RuntimeOp.For:
     if(hasAccumulator && accumulator)
     {
      int count=ReadInt16(memory,instr.Left);
      if(count<=0)
      {
       if(instr.TargetIndex>=0) next=instr.TargetIndex;
      }
      else
      {
       if(forLoops.Count>=MaxForStackDepth)
       {
        memory.SetM(8067,true);
        return;
       }
       // The frame stores count minus one repeats. With count 3, NEXT sees 2, 1 and 0, jumping
       // back twice and then popping, so the body runs three times.
       forLoops.Push(new ForFrame(pc+1,count-1));
      }
     }
     break;
    // NEXT with no open frame falls through. A frame with repeats left is replaced by one with one
    // fewer and control returns to the body start.
    case RuntimeOp.Next:
     if(forLoops.Count>0)
     {
      ForFrame activeFor=forLoops.Pop();
      if(activeFor.RemainingRepeats>0)
      {
       forLoops.Push(activeFor with{RemainingRepeats=activeFor.RemainingRepeats-1});
       next=activeFor.BodyIndex;
      }
     }
     break;
    // Saving the earlier result lets ANB or ORB combine the blocks later. For example, LD X0, OR
    // X1, LD X2, OR X3, ANB gives (X0 or X1) and (X2 or X3).
    case RuntimeOp.Ld:
     if(hasAccumulator) logicBlocks.Push(accumulator);
     accumulator=ReadBit(memory,instr.Bit);
     hasAccumulator=true;
     break;
    case RuntimeOp.Ldi:
     if(hasAccumulator) logicBlocks.Push(accumulator);
     accumulator=!ReadBit(memory,instr.Bit);
     hasAccumulator=true;
     break;
    // With nothing loaded, AND-type contacts start from true and OR-type contacts start from
    // false, so the first contact alone sets the result.
    case RuntimeOp.And:
     accumulator=(hasAccumulator?accumulator:true) && ReadBit(memory,instr.Bit);
     hasAccumulator=true;
     break;
    case RuntimeOp.Ani:
     accumulator=(hasAccumulator?accumulator:true) && !ReadBit(memory,instr.Bit);
     hasAccumulator=true;
     break;
    case RuntimeOp.Or:
     accumulator=(hasAccumulator?accumulator:false) || ReadBit(memory,instr.Bit);
     hasAccumulator=true;
     break;
    case RuntimeOp.Ori:
     accumulator=(hasAccumulator?accumulator:false) || !ReadBit(memory,instr.Bit);
     hasAccumulator=true;
     break;
    // Edge contacts keep Contact state at the instruction's OffsetBytes. The last argument is true
    // for the P forms and false for the F forms.
    case RuntimeOp.Ldp:
     if(hasAccumulator) logicBlocks.Push(accumulator);
     accumulator=EvaluateEdge(instr.OffsetBytes,EdgeStateKind.Contact,ReadBit(memory,instr.Bit),true);
     hasAccumulator=true;
     break;
    case RuntimeOp.Ldf:
     if(hasAccumulator) logicBlocks.Push(accumulator);
     accumulator=EvaluateEdge(instr.OffsetBytes,EdgeStateKind.Contact,ReadBit(memory,instr.Bit),false);
     hasAccumulator=true;
     break;
    case RuntimeOp.Andp:
     accumulator=(hasAccumulator?accumulator:true) && EvaluateEdge(instr.OffsetBytes,EdgeStateKind.Contact,ReadBit(memory,instr.Bit),true);
     hasAccumulator=true;
     break;
    case RuntimeOp.Andf:
     accumulator=(hasAccumulator?accumulator:true) && EvaluateEdge(instr.OffsetBytes,EdgeStateKind.Contact,ReadBit(memory,instr.Bit),false);
     hasAccumulator=true;
     break;
    case RuntimeOp.Orp:
     accumulator=(hasAccumulator?accumulator:false) || EvaluateEdge(instr.OffsetBytes,EdgeStateKind.Contact,ReadBit(memory,instr.Bit),true);
     hasAccumulator=true;
     break;
    case RuntimeOp.Orf:
     accumulator=(hasAccumulator?accumulator:false) || EvaluateEdge(instr.OffsetBytes,EdgeStateKind.Contact,ReadBit(memory,instr.Bit),false);
     hasAccumulator=true;
     break;
    // Pop is the left operand, so the saved block is always removed. In ORB, the && binds first,
    // so the saved block is ORed with the whole loaded result. With no saved block, the
    // accumulator is left as it is.
    case RuntimeOp.Anb:
     if(logicBlocks.Count>0) accumulator=logicBlocks.Pop() && hasAccumulator && accumulator;
     hasAccumulator=true;
     break;
    case RuntimeOp.Orb:
     if(logicBlocks.Count>0) accumulator=logicBlocks.Pop() || hasAccumulator && accumulator;
     hasAccumulator=true;
     break;
    // The order of tests matters. Timers come first, then C235..C240 go to bank slots 0..5 (C237
    // becomes slot 2), then other counters, then STL state transfer. Any other OUT follows power
    // flow and writes false as well as true.
    case RuntimeOp.Out:
     if(instr.TimerIndex>=0) ExecuteTimer(memory,instr,powerFlow,elapsedMs);
     // C235..C240 count in the high-speed counter bank; OUT only hands it the preset.
     else if(instr.CounterIndex is >= 235 and <= 240) highSpeedCounters.SetTarget(instr.CounterIndex-235,ReadInstructionPreset(memory,instr));
     else if(instr.CounterIndex>=0) ExecuteCounter(memory,instr,powerFlow);
     else if(stl && instr.Bit.Area==BitArea.S)
     {
      // With power flowing and M8040 off, the states of the current block are cleared before the
      // target is set, so only the target stays active. With power off, OUT to a state bit writes
      // nothing.
      if(powerFlow && !memory.GetM(8040))
      {
       ClearActiveStlStates(memory,stlBits);
       WriteBit(memory,instr.Bit,true);
      }
     }
     else WriteBit(memory,instr.Bit,powerFlow);
     break;
    // SET only turns bits on. A state bit inside STL follows the same M8040 and clear-before-set
    // rule as OUT.
    case RuntimeOp.Set:
     if(powerFlow)
     {
      if(stl && instr.Bit.Area==BitArea.S && memory.GetM(8040)) break;
      if(stl && instr.Bit.Area==BitArea.S) ClearActiveStlStates(memory,stlBits);
      WriteBit(memory,instr.Bit,true);
     }
     break;
    case RuntimeOp.Rst:
     // ResetTarget receives the high-speed counter bank so it can reach counters held there.
     if(powerFlow) ResetTarget(memory,instr,highSpeedCounters);
     break;
    case RuntimeOp.ResetWord:
     if(powerFlow) WriteInt16(memory,instr.Left,0);
     break;
    // PLS and PLF write the edge result on every pass. The bit is therefore true only when
    // EvaluateEdge reports the edge, and false otherwise.
    case RuntimeOp.Pls:
     WriteBit(memory,instr.Bit,EvaluateEdge(instr.OffsetBytes,EdgeStateKind.PulseOutput,powerFlow,true));
     break;
    case RuntimeOp.Plf:
     WriteBit(memory,instr.Bit,EvaluateEdge(instr.OffsetBytes,EdgeStateKind.PulseOutput,powerFlow,false));
     break;
    case RuntimeOp.Alt:
     // Without the pulse form, ALT inverts the bit on every pass that power flows.
     if(pulseExecution) WriteBit(memory,instr.Bit,!ReadBit(memory,instr.Bit));
     break;
    // MPS saves the current result, or false when nothing is loaded. MRD reads the top without
    // removing it, and MPP removes it. Both do nothing on an empty stack and leave logicBlocks
    // untouched.
    case RuntimeOp.Mps:
     mpsStack.Push(hasAccumulator && accumulator);
     break;
    case RuntimeOp.Mrd:
     if(mpsStack.Count>0)
     {
      accumulator=mpsStack.Peek();
      hasAccumulator=true;
     }
     break;
    case RuntimeOp.Mpp:
     if(mpsStack.Count>0)
     {
      accumulator=mpsStack.Pop();
      hasAccumulator=true;
     }
     break;
    case RuntimeOp.Inv:
     // Nothing loaded counts as false, so INV alone gives true.
     accumulator=!(hasAccumulator && accumulator);
     hasAccumulator=true;
     break;
    // MEP and MEF turn the whole preceding result, gate included, into an edge. They use Result
    // state at OffsetBytes.
    case RuntimeOp.Mep:
     accumulator=EvaluateEdge(instr.OffsetBytes,EdgeStateKind.Result,powerFlow,true);
     hasAccumulator=true;
     break;
    case RuntimeOp.Mef:
     accumulator=EvaluateEdge(instr.OffsetBytes,EdgeStateKind.Result,powerFlow,false);
     hasAccumulator=true;
     break;
    // Comparison contacts mirror LD, AND and OR, with EvaluateCompare supplying the value instead
    // of a bit.
    case RuntimeOp.CompareLd:
     if(hasAccumulator) logicBlocks.Push(accumulator);
     accumulator=EvaluateCompare(memory,instr);
     hasAccumulator=true;
     break;
    case RuntimeOp.CompareAnd:
     accumulator=(hasAccumulator?accumulator:true) && EvaluateCompare(memory,instr);
     hasAccumulator=true;
     break;
    case RuntimeOp.CompareOr:
     accumulator=(hasAccumulator?accumulator:false) || EvaluateCompare(memory,instr);
     hasAccumulator=true;
     break;
    case RuntimeOp.CompareOut:
     if(pulseExecution) ExecuteCompareOut(memory,instr);
     break;
    case RuntimeOp.ZoneCompare:
     if(pulseExecution) ExecuteZoneCompare(memory,instr);
     break;
    case RuntimeOp.TimeCompare:
     if(pulseExecution) ExecuteTimeCompare(memory,instr);
     break;
    case RuntimeOp.TimeZoneCompare:
     if(pulseExecution) ExecuteTimeZoneCompare(memory,instr);
     break;
    case RuntimeOp.Mov:
     if(pulseExecution)
     {
      // IsDouble selects a 32-bit copy from Left to Right instead of a 16-bit copy.
      if(instr.IsDouble) WriteInt32(memory,instr.Right,ReadInt32(memory,instr.Left));
      else WriteInt16(memory,instr.Right,ReadInt16(memory,instr.Left));
     }
     break;
    case RuntimeOp.Smov:
     if(pulseExecution) ExecuteSmov(memory,instr);
     break;
    case RuntimeOp.Cml:
     if(pulseExecution) ExecuteComplement(memory,instr);
     break;
    case RuntimeOp.BlockMove:
     if(pulseExecution) ExecuteBlockMove(memory,instr);
     break;
    case RuntimeOp.FillMove:
     if(pulseExecution) ExecuteFillMove(memory,instr);
     break;
    case RuntimeOp.Exchange:
     if(pulseExecution) ExecuteExchange(memory,instr);
     break;
    case RuntimeOp.Swap:
     if(pulseExecution) ExecuteSwap(memory,instr);
     break;
    case RuntimeOp.Bcd:
     if(pulseExecution) ExecuteBcd(memory,instr);
     break;
    case RuntimeOp.Bin:
     if(pulseExecution) ExecuteBin(memory,instr);
     break;
    case RuntimeOp.Decode:
     if(pulseExecution) ExecuteDecode(memory,instr);
     break;
    case RuntimeOp.Encode:
     if(pulseExecution) ExecuteEncode(memory,instr);
     break;
    case RuntimeOp.SumBits:
     if(pulseExecution) ExecuteSumBits(memory,instr);
     break;
    case RuntimeOp.BitOn:
     if(pulseExecution) ExecuteBitOn(memory,instr);
     break;
    case RuntimeOp.Mean:
     if(pulseExecution) ExecuteMean(memory,instr);
     break;
    case RuntimeOp.WordSum:
     if(pulseExecution) ExecuteWordSum(memory,instr);
     break;
    case RuntimeOp.DataSearch:
     if(pulseExecution) ExecuteDataSearch(memory,instr);
     break;
    case RuntimeOp.IndexRegisterPush:
     if(pulseExecution) ExecuteIndexRegisterStack(memory,instr,false);
     break;
    case RuntimeOp.IndexRegisterPop:
     if(pulseExecution) ExecuteIndexRegisterStack(memory,instr,true);
     break;
    case RuntimeOp.HexToAscii:
     if(pulseExecution) ExecuteHexToAscii(memory,instr);
     break;
    case RuntimeOp.AsciiToHex:
     if(pulseExecution) ExecuteAsciiToHex(memory,instr);
     break;
    case RuntimeOp.CheckCode:
     if(pulseExecution) ExecuteCheckCode(memory,instr);
     break;
    case RuntimeOp.Crc16:
     if(pulseExecution) ExecuteCrc16(memory,instr);
     break;
    // RS2 receives power flow and elapsed time on every pass, not only on an edge.
    case RuntimeOp.Rs2:
     ExecuteRs2(memory,instr,powerFlow,elapsedMs,communicationRuntime);
     break;
    case RuntimeOp.Rs:
     // RS writes 4 to D8419 first and then runs the same handler as RS2.
     memory.SetDRegister(8419,4);
     ExecuteRs2(memory,instr,powerFlow,elapsedMs,communicationRuntime);
     break;
    case RuntimeOp.Adprw:
     ExecuteAdprw(memory,instr,powerFlow,elapsedMs,communicationRuntime);
     break;
    // IVRD and IVWR share one handler, which receives the instruction and so its opcode.
    case RuntimeOp.Ivrd:
    case RuntimeOp.Ivwr:
     ExecuteIvCommunication(memory,instr,powerFlow,elapsedMs,communicationRuntime);
     break;
    // The step does nothing here, but it still counts toward the step budget.
    case RuntimeOp.IoRefresh:
    case RuntimeOp.InputRefreshFilter:
     // X and Y live directly in memory and inputs are not filtered, so REF and REFF find every
     // image already current.
     break;
    case RuntimeOp.BufferMemoryRead:
     if(pulseExecution) ExecuteBufferMemoryTransfer(memory,instr,false);
     break;
    case RuntimeOp.BufferMemoryWrite:
     if(pulseExecution) ExecuteBufferMemoryTransfer(memory,instr,true);
     break;
    case RuntimeOp.AlarmSet:
     ExecuteAlarmSet(memory,instr,powerFlow,elapsedMs);
     break;
    case RuntimeOp.AlarmReset:
     if(pulseExecution) ExecuteAlarmReset(memory);
     break;
    case RuntimeOp.MatrixInput:
     if(pulseExecution) ExecuteMatrixInput(memory,instr);
     break;
    case RuntimeOp.InitialState:
     ExecuteInitialState(memory,instr,powerFlow);
     break;
    case RuntimeOp.TenKeyInput:
     ExecuteTenKeyInput(memory,instr,powerFlow);
     break;
    case RuntimeOp.HexKeyInput:
     ExecuteHexKeyInput(memory,instr,powerFlow);
     break;
    case RuntimeOp.SevenSegmentDecode:
     if(pulseExecution) ExecuteSevenSegmentDecode(memory,instr);
     break;
    case RuntimeOp.PotentiometerRead:
     if(pulseExecution) ExecutePotentiometerRead(memory,instr);
     break;
    case RuntimeOp.AnalogRead:
     if(pulseExecution) ExecuteAnalogRead(memory,instr);
     break;
    case RuntimeOp.AnalogWrite:
     if(pulseExecution) ExecuteAnalogWrite(memory,instr);
     break;
    // PID takes pulseExecution as its enable, together with the elapsed time.
    case RuntimeOp.Pid:
     ExecutePid(memory, instr, pulseExecution, elapsedMs);
     break;
    // All three compare forms share one handler, which receives power flow and the counter bank.
    case RuntimeOp.HighSpeedCompareSet:
    case RuntimeOp.HighSpeedCompareReset:
    case RuntimeOp.HighSpeedCompareZone:
     ExecuteHighSpeedCompare(memory,instr,powerFlow,highSpeedCounters);
     break;
    case RuntimeOp.AsciiConstant:
     if(pulseExecution) ExecuteAsciiConstant(memory,instr);
     break;
    case RuntimeOp.AbsoluteDrum:
     if(pulseExecution) ExecuteAbsoluteDrum(memory,instr);
     break;
    case RuntimeOp.IncrementalDrum:
     ExecuteIncrementalDrum(memory,instr,powerFlow);
     break;
    case RuntimeOp.TeachingTimer:
     ExecuteTeachingTimer(memory,instr,powerFlow,elapsedMs);
     break;
    case RuntimeOp.SpecialTimer:
     ExecuteSpecialTimer(memory,instr,powerFlow,elapsedMs);
     break;
    case RuntimeOp.Ramp:
     ExecuteRamp(memory,instr,powerFlow);
     break;
    case RuntimeOp.Sort:
     ExecuteSort(memory,instr,powerFlow);
     break;
    case RuntimeOp.Duty:
     ExecuteDuty(memory,instr,powerFlow);
     break;
    case RuntimeOp.WordToByte:
     if(pulseExecution) ExecuteWordToByte(memory,instr);
     break;
    case RuntimeOp.ByteToWord:
     if(pulseExecution) ExecuteByteToWord(memory,instr);
     break;
    case RuntimeOp.UnifyNibbles:
     if(pulseExecution) ExecuteUnifyNibbles(memory,instr);
     break;
    case RuntimeOp.DistributeNibbles:
     if(pulseExecution) ExecuteDistributeNibbles(memory,instr);
     break;
    case RuntimeOp.Prun:
     if(pulseExecution) ExecutePrun(memory,instr);
     break;
    case RuntimeOp.FifoWrite:
     if(pulseExecution) ExecuteFifoWrite(memory,instr);
     break;
    case RuntimeOp.FifoRead:
     if(pulseExecution) ExecuteFifoRead(memory,instr);
     break;
    case RuntimeOp.Pop:
     if(pulseExecution) ExecutePop(memory,instr);
     break;
    case RuntimeOp.DataTableDelete:
     if(pulseExecution) ExecuteDataTableDelete(memory,instr);
     break;
    case RuntimeOp.DataTableInsert:
     if(pulseExecution) ExecuteDataTableInsert(memory,instr);
     break;
    case RuntimeOp.WordLogicalShiftRight:
     if(pulseExecution) ExecuteWordLogicalShift(memory,instr,false);
     break;
    case RuntimeOp.WordLogicalShiftLeft:
     if(pulseExecution) ExecuteWordLogicalShift(memory,instr,true);
     break;
    case RuntimeOp.Inc:
     if(pulseExecution) ExecuteIncrement(memory,instr,1);
     break;
    case RuntimeOp.Dec:
     if(pulseExecution) ExecuteIncrement(memory,instr,-1);
     break;
    case RuntimeOp.Add:
     if(pulseExecution) ExecuteAddSub(memory,instr,false);
     break;
    case RuntimeOp.Sub:
     if(pulseExecution) ExecuteAddSub(memory,instr,true);
     break;
    case RuntimeOp.Mul:
     if(pulseExecution) ExecuteMultiply(memory,instr);
     break;
    case RuntimeOp.Div:
     if(pulseExecution) ExecuteDivide(memory,instr);
     break;
    case RuntimeOp.Sqrt:
     if(pulseExecution) ExecuteSqrt(memory,instr);
     break;
    case RuntimeOp.FloatConvert:
     if(pulseExecution) ExecuteFloatConvert(memory,instr);
     break;
    case RuntimeOp.IntConvert:
     if(pulseExecution) ExecuteIntConvert(memory,instr);
     break;
    case RuntimeOp.FloatCompareOut:
     if(pulseExecution) ExecuteFloatCompareOut(memory,instr);
     break;
    case RuntimeOp.FloatZoneCompare:
     if(pulseExecution) ExecuteFloatZoneCompare(memory,instr);
     break;
    case RuntimeOp.FloatMove:
     if(pulseExecution) ExecuteFloatMove(memory,instr);
     break;
    case RuntimeOp.FloatToString:
     if(pulseExecution) ExecuteFloatToString(memory,instr);
     break;
    case RuntimeOp.StringToFloat:
     if(pulseExecution) ExecuteStringToFloat(memory,instr);
     break;
    case RuntimeOp.FloatToScientific:
     if(pulseExecution) ExecuteFloatToScientific(memory,instr);
     break;
    case RuntimeOp.ScientificToFloat:
     if(pulseExecution) ExecuteScientificToFloat(memory,instr);
     break;
    case RuntimeOp.FloatAdd:
     if(pulseExecution) ExecuteFloatBinary(memory,instr,FloatBinaryKind.Add);
     break;
    case RuntimeOp.FloatSub:
     if(pulseExecution) ExecuteFloatBinary(memory,instr,FloatBinaryKind.Subtract);
     break;
    case RuntimeOp.FloatMul:
     if(pulseExecution) ExecuteFloatBinary(memory,instr,FloatBinaryKind.Multiply);
     break;
    case RuntimeOp.FloatDiv:
     if(pulseExecution) ExecuteFloatBinary(memory,instr,FloatBinaryKind.Divide);
     break;
    case RuntimeOp.FloatExp:
     if(pulseExecution) ExecuteFloatUnary(memory,instr,FloatUnaryKind.Exp);
     break;
    case RuntimeOp.FloatLogE:
     if(pulseExecution) ExecuteFloatUnary(memory,instr,FloatUnaryKind.LogE);
     break;
    case RuntimeOp.FloatLog10:
     if(pulseExecution) ExecuteFloatUnary(memory,instr,FloatUnaryKind.Log10);
     break;
    case RuntimeOp.FloatSqrt:
     if(pulseExecution) ExecuteFloatUnary(memory,instr,FloatUnaryKind.Sqrt);
     break;
    case RuntimeOp.FloatNeg:
     if(pulseExecution) ExecuteFloatUnary(memory,instr,FloatUnaryKind.Negate);
     break;
    case RuntimeOp.FloatSin:
     if(pulseExecution) ExecuteFloatUnary(memory,instr,FloatUnaryKind.Sin);
     break;
    case RuntimeOp.FloatCos:
     if(pulseExecution) ExecuteFloatUnary(memory,instr,FloatUnaryKind.Cos);
     break;
    case RuntimeOp.FloatTan:
     if(pulseExecution) ExecuteFloatUnary(memory,instr,FloatUnaryKind.Tan);
     break;
    case RuntimeOp.FloatAsin:
     if(pulseExecution) ExecuteFloatUnary(memory,instr,FloatUnaryKind.Asin);
     break;
    case RuntimeOp.FloatAcos:
     if(pulseExecution) ExecuteFloatUnary(memory,instr,FloatUnaryKind.Acos);
     break;
    case RuntimeOp.FloatAtan:
     if(pulseExecution) ExecuteFloatUnary(memory,instr,FloatUnaryKind.Atan);
     break;
    case RuntimeOp.FloatRad:
     if(pulseExecution) ExecuteFloatUnary(memory,instr,FloatUnaryKind.Rad);
     break;
    case RuntimeOp.FloatDeg:
     if(pulseExecution) ExecuteFloatUnary(memory,instr,FloatUnaryKind.Deg);
     break;
    case RuntimeOp.Rnd:
     if(pulseExecution) ExecuteRnd(memory,instr);
     break;
    case RuntimeOp.GrayEncode:
     if(pulseExecution) ExecuteGrayConvert(memory,instr,true);
     break;
    case RuntimeOp.GrayDecode:
     if(pulseExecution) ExecuteGrayConvert(memory,instr,false);
     break;
    case RuntimeOp.Limit:
     if(pulseExecution) ExecuteRangeTransform(memory,instr,RangeTransformKind.Limit);
     break;
    case RuntimeOp.Band:
     if(pulseExecution) ExecuteRangeTransform(memory,instr,RangeTransformKind.Band);
     break;
    case RuntimeOp.ZoneTransform:
     if(pulseExecution) ExecuteRangeTransform(memory,instr,RangeTransformKind.Zone);
     break;
    case RuntimeOp.ScaleInterleaved:
     if(pulseExecution) ExecuteScale(memory,instr,false);
     break;
    case RuntimeOp.ScaleSeparated:
     if(pulseExecution) ExecuteScale(memory,instr,true);
     break;
    case RuntimeOp.AsciiToBinary:
     if(pulseExecution) ExecuteAsciiToBinary(memory,instr);
     break;
    case RuntimeOp.BinaryToAscii:
     if(pulseExecution) ExecuteBinaryToAscii(memory,instr);
     break;
    case RuntimeOp.HoursToSeconds:
     if(pulseExecution) ExecuteHoursToSeconds(memory,instr);
     break;
    case RuntimeOp.SecondsToHours:
     if(pulseExecution) ExecuteSecondsToHours(memory,instr);
     break;
    case RuntimeOp.TimeAdd:
     if(pulseExecution) ExecuteTimeAdd(memory,instr);
     break;
    case RuntimeOp.TimeSubtract:
     if(pulseExecution) ExecuteTimeSubtract(memory,instr);
     break;
    case RuntimeOp.RtcRead:
     if(pulseExecution) ExecuteRtcRead(memory,instr);
     break;
    case RuntimeOp.RtcWrite:
     // Writing the clock goes through the rtcSetter delegate passed in by the caller.
     if(pulseExecution) ExecuteRtcWrite(memory,instr,rtcSetter);
     break;
    case RuntimeOp.BlockAdd:
     if(pulseExecution) ExecuteBlockAddSubtract(memory,instr,false);
     break;
    case RuntimeOp.BlockSubtract:
     if(pulseExecution) ExecuteBlockAddSubtract(memory,instr,true);
     break;
    case RuntimeOp.BlockCompare:
     if(pulseExecution) ExecuteBlockCompare(memory,instr);
     break;
    case RuntimeOp.IntToString:
     if(pulseExecution) ExecuteIntToString(memory,instr);
     break;
    case RuntimeOp.StringToInt:
     if(pulseExecution) ExecuteStringToInt(memory,instr);
     break;
    case RuntimeOp.StringConcat:
     if(pulseExecution) ExecuteStringConcat(memory,instr);
     break;
    case RuntimeOp.StringLength:
     if(pulseExecution) ExecuteStringLength(memory,instr);
     break;
    case RuntimeOp.StringRight:
     if(pulseExecution) ExecuteStringSlice(memory,instr,true);
     break;
    case RuntimeOp.StringLeft:
     if(pulseExecution) ExecuteStringSlice(memory,instr,false);
     break;
    case RuntimeOp.StringMidRead:
     if(pulseExecution) ExecuteStringMidRead(memory,instr);
     break;
    case RuntimeOp.StringMidWrite:
     if(pulseExecution) ExecuteStringMidWrite(memory,instr);
     break;
    case RuntimeOp.StringSearch:
     if(pulseExecution) ExecuteStringSearch(memory,instr);
     break;
    case RuntimeOp.StringMove:
     if(pulseExecution) ExecuteStringMove(memory,instr);
     break;
    case RuntimeOp.WordAnd:
     if(pulseExecution) ExecuteWordLogic(memory,instr,WordLogicKind.And);
     break;
    case RuntimeOp.WordOr:
     if(pulseExecution) ExecuteWordLogic(memory,instr,WordLogicKind.Or);
     break;
    case RuntimeOp.WordXor:
     if(pulseExecution) ExecuteWordLogic(memory,instr,WordLogicKind.Xor);
     break;
    case RuntimeOp.Neg:
     if(pulseExecution) ExecuteNegate(memory,instr);
     break;
    case RuntimeOp.RotateRight:
     if(pulseExecution) ExecuteRotate(memory,instr,RotateKind.Right);
     break;
    case RuntimeOp.RotateLeft:
     if(pulseExecution) ExecuteRotate(memory,instr,RotateKind.Left);
     break;
    case RuntimeOp.RotateRightCarry:
     if(pulseExecution) ExecuteRotate(memory,instr,RotateKind.RightCarry);
     break;
    case RuntimeOp.RotateLeftCarry:
     if(pulseExecution) ExecuteRotate(memory,instr,RotateKind.LeftCarry);
     break;
    case RuntimeOp.ShiftBitRight:
     if(pulseExecution) ExecuteBitShift(memory,instr,false);
     break;
    case RuntimeOp.ShiftBitLeft:
     if(pulseExecution) ExecuteBitShift(memory,instr,true);
     break;
    case RuntimeOp.ShiftWordRight:
     if(pulseExecution) ExecuteWordShift(memory,instr,false);
     break;
    case RuntimeOp.ShiftWordLeft:
     if(pulseExecution) ExecuteWordShift(memory,instr,true);
     break;
    case RuntimeOp.ZoneReset:
     // ZRST also receives the counter bank, so a zone can include counters held there.
     if(pulseExecution) ExecuteZoneReset(memory,instr,highSpeedCounters);
     break;
    case RuntimeOp.Spd:
     // SPD receives the pulse result, the elapsed time and the counter bank.
     ExecuteSpd(memory,instr,pulseExecution,elapsedMs,highSpeedCounters);
     break;
    // Pulse output instructions receive raw power flow on every pass.
    case RuntimeOp.PulseFixedCount:
    case RuntimeOp.PulseRamp:
    case RuntimeOp.PulsePwm:
     ExecutePulseOutput(memory,instr,powerFlow);
     break;
    case RuntimeOp.PulseVelocity:
     ExecutePulseVelocity(memory,instr,powerFlow);
     break;
    case RuntimeOp.PulseRelativePosition:
    case RuntimeOp.PulseAbsolutePosition:
     ExecutePulsePositioning(memory,instr,powerFlow);
     break;
    case RuntimeOp.PulseHome:
     ExecutePulseHome(memory,instr,powerFlow,elapsedMs);
     break;
    case RuntimeOp.PulseDualSignalHome:
     ExecutePulseDualSignalHome(memory,instr,powerFlow);
     break;
    case RuntimeOp.PulseInterruptFeed:
     ExecutePulseInterruptFeed(memory,instr,powerFlow);
     break;
   }
   // gateOpen was computed before the instruction ran. For the opcodes that
   // IsScanControlSensitiveLogic selects, a closed gate forces a loaded false result, so following
   // outputs in a closed MC or STL area see false.
   if(!gateOpen && IsScanControlSensitiveLogic(instr.Code)) { accumulator=false; hasAccumulator=true; }
   pc=next;
  }
  // This is reached only by running past the last instruction. Paths that return earlier skip both
  // this write-back and the M8066 below.
  _interruptsEnabled=interrupts;
  // An interrupt routine that runs off the end without IRET raises M8066.
  if(interruptRoutine) memory.SetM(8066,true);
 }
}
