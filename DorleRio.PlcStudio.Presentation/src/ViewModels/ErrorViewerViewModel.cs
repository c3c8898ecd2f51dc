namespace DorleRio.PlcStudio.Presentation.ViewModels;
