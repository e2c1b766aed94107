using System.Linq;
using System.IO;
using Xunit;

namespace Tests
{
    public class HostTests
    {
        [Fact]
        public void HostLoadsPluginAndEraseLotsRemovesOnlyLotLayerEntities()
        {
            var input = new StringReader("PLINE\nlayer PS\n0,0\n40,0\n40,25\nclose\nPLINE\n100,0\n130,0\n130,20\nclose\nCYLAVEL_BORRARLOTES\n");
            var output = new StringWriter();
            int failed = Host.Program.Run(input, output);
            var text = output.ToString();
            Assert.Equal(0, failed);
            Assert.Contains("Loading TORRINOR", text);
            var drawing = text.Substring(text.IndexOf("Drawing:"));
            var handles = System.Text.RegularExpressions.Regex.Matches(text, @"PLINE (\w+) ").Cast<System.Text.RegularExpressions.Match>().Select(m => m.Groups[1].Value).ToList();
            Assert.DoesNotContain("handle=" + handles[0] + " ", drawing);
            Assert.Contains("Polyline layer=0 handle=" + handles[1] + " ", drawing);
        }

        [Fact]
        public void NorthLinkCommandStopsAtTheLicenceGate()
        {
            var output = new StringWriter();
            int failed = Host.Program.Run(new StringReader("CYLAVEL_VINCULAR_NORTE\n"), output);
            Assert.Equal(0, failed);
            Assert.Contains("Licencia no valida (CYLAVEL_NORTVP)", output.ToString());
        }
    }
}
