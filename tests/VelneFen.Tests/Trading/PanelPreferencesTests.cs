using Resources;
using Trading2;
using VelneFenLib.MCEPro;
using Xunit;

namespace VelneFen.Tests.Trading
{
    public class PanelPreferencesTests
    {
        [Fact]
        public void PanelCommandsChangeBoxStatesThatSurviveASaveAndReload()
        {
            var boxes = new BoxStateStore();
            string summary = BoxStateStore.KnownBoxes[0], map = BoxStateStore.KnownBoxes[6];
            Assert.True(boxes.ApplyCommand(summary + ":" + StringResources.BMt()));
            Assert.True(boxes.ApplyCommand(map + ":" + StringResources.bNh()));
            Assert.False(boxes.ApplyCommand("OTHER:" + StringResources.BMt()));
            Assert.False(boxes.ApplyCommand(summary + ":?"));
            Assert.Equal(2, boxes.changeCount);

            var reloaded = new BoxStateStore();
            reloaded.Deserialize(boxes.Serialize());
            Assert.False(reloaded.IsNotClosed(summary));
            Assert.Equal(MpBoxState.Minimizado, reloaded.GetState(map));
            Assert.True(reloaded.IsOpen(BoxStateStore.KnownBoxes[1]));

            // Out-of-range values are dropped and those boxes read as open.
            reloaded.Deserialize(summary + "=7," + map + "=" + (int)MpBoxState.Cerrado);
            Assert.True(reloaded.IsOpen(summary));
            Assert.False(reloaded.IsNotClosed(map));
        }
    }
}
