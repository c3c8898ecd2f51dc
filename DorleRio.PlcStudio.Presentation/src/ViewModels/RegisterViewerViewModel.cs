using System.Security.Cryptography;

namespace DorleRio.PlcStudio.Presentation.ViewModels;
