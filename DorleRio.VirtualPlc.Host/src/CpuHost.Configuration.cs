using DorleRio.PlcStudio.Application.Contracts;
using DorleRio.PlcStudio.Runtime.VirtualPlc;

namespace DorleRio.VirtualPlc.Host;

internal sealed partial class CpuHost
{
    /// <summary>
    /// Applies one channel's settings: the mode registers are written and the service rebound. When
    /// binding fails the registers go back to what they held before, the error is kept for the
    /// channel's status and the request fails.
    /// </summary>
    private void Configure(VirtualPlcChannelConfiguration config)
    {
        lock (configurationSync)
        {
            ValidateConfiguration(config);
            var key = (config.Serial, config.Number);
            var before = ReadConfiguration(config);
            try
            {
                lock (engine.SyncRoot) WriteConfigurationRegisters(config);
                ConfigureBinding(config);
                bindingErrors.Remove(key);
            }
            catch (Exception ex)
            {
                lock (engine.SyncRoot) RestoreRegisters(before);
                bindingErrors[key] = ex.Message;
                Log($"{(config.Serial ? "串口" : "网口")}通道{config.Number} 配置失败：{ex.Message}");
                throw;
            }
            configurations[key] = config;
            Log($"{(config.Serial ? "串口" : "网口")}通道{config.Number} 已配置为模式 {config.Mode}{(config.Bound ? "" : "（未启用）")}");
        }
    }

    /// <summary>
    /// Does nothing until restore has attached the project's store; then writes the program block,
    /// the parameter image and the keep areas the program's parameters name.
    /// </summary>
    private void SavePersistentState()
    {
        lock (configurationSync)
        {
            if (persistence is null) return;
            lock (engine.SyncRoot)
            {
                persistence.SaveProgram(engine.ReadProgramBlock(0, engine.ProgramLength));
                persistence.SaveParameters(engine.CaptureParameterImage());
                persistence.SaveKeep(engine.Memory, VirtualPlcKeepParameters.FromProgram(engine.ReadProgramBlock(0, 92)));
            }
        }
    }
}
