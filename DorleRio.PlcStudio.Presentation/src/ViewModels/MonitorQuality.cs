/*
 * Lists the states a monitored value's reading can be in.
 */
using DorleRio.PlcStudio.Domain;

namespace DorleRio.PlcStudio.Presentation.ViewModels;

public enum MonitorQuality
{
    Pending,
    Good,
    Unsupported,
    ReadError,
    InvalidFloat,
    Stale
}
