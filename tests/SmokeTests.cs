using Xunit;
namespace Tests { public class SmokeTests { [Fact] public void Works() { Assert.Equal(2, Ui.Run(() => 1 + 1)); } } }
