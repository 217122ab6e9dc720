/*
 * Checks that the plug-in's command keeps a single window: running it again prints a notice and
 * keeps the same window, and closing the window clears the open flag.
 */
using Rhino;
using Xunit;
using static RemoSharpRhino.Tests.Host;

namespace RemoSharpRhino.Tests
{
    public class CommandTests
    {
        [Fact]
        public void TheCommandOpensOneWindowAndClosingItAllowsAnother()
        {
            var window = OpenWindow();
            Assert.True(Plugin.WindowOpen);
            Assert.NotNull(window);

            int mark = Output.Length;
            RhinoApp.RunScript("RemoSharp", false);
            WaitForLine(mark, "RemoSharp is already open.");
            Assert.Same(window, Plugin.WindowDialogue);

            Ui(() => window.Close());
            Assert.False(Plugin.WindowOpen);
        }
    }
}
