using DorleRio.PlcStudio.Application.Contracts;
using DorleRio.PlcStudio.Domain;

namespace DorleRio.PlcStudio.Presentation.ViewModels;
