using Xunit;
namespace NightLightMonitor.Tests;
public class Smoke { [Fact] public void Frame() => Assert.Equal(1, NightLightMonitor.ColorFrame.FromKelvin(6500).Blue); }
