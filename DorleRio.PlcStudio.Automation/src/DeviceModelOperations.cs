/*
 * Change records for device comments, keyed by address with a delete flag, and for virtual inputs
 * set by index.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using DorleRio.PlcStudio.Domain;
using DorleRio.PlcStudio.Ladder;
namespace DorleRio.PlcStudio.Automation;
public sealed record DeviceCommentChange(string Address, string Text = "", bool Delete = false);
public sealed record VirtualInputChange(int Index, bool Value);
