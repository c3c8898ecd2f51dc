/*
 * Names the four number bases a free watch value can be shown in.
 */
namespace DorleRio.PlcStudio.Presentation.ViewModels;

public enum FreeWatchRadix
{
    Base10,
    Base16,
    Base2,
    Base8
}
