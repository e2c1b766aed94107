using System.Linq;
using System.IO;
using Xunit;

namespace Tests
{
    public class HostTests
    {
        [Fact]
        public void HostLoadsPluginDrawsAndLicensedCommandsStopAtTheGateLeavingTheDrawing()
        {
            var input = new StringReader("PLINE\nlayer PS\n0,0\n40,0\n40,25\nclose\nPLINE\n100,0\n130,0\n130,20\nclose\nCYLAVEL_BORRARLOTES\nCYLAVEL_VINCULAR_NORTE\n");
            var output = new StringWriter();
            int failed = Host.Program.Run(input, output);
            var text = output.ToString();
            Assert.Equal(0, failed);
            Assert.Contains("Loading TORRINOR", text);
            Assert.Contains("Licencia no valida (IdBorraLotesCw)", text);
            Assert.Contains("Licencia no valida (CYLAVEL_NORTVP)", text);
            var drawing = text.Substring(text.IndexOf("Drawing:"));
            Assert.Contains("Polyline layer=PS ", drawing);
            Assert.Contains("Polyline layer=0 ", drawing);
        }
    }
}
