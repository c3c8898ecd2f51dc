/*
 * Records for rung edits: instruction text with an optional statement, a patch given by start
 * index, delete count and replacement instructions, and a grid edit aimed at a row and column.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using DorleRio.PlcStudio.Domain;
using DorleRio.PlcStudio.Compiler;
using DorleRio.PlcStudio.Ladder;

namespace DorleRio.PlcStudio.Automation;

public sealed record AutomationInstruction(string Text, string Statement = "");
public sealed record InstructionPatch(int Start, int DeleteCount, AutomationInstruction[] Instructions);
public sealed record GridEdit(string Kind, string Row, int Column = 0, string Text = "", string NewRowKey = "", int? EndColumn = null);
