/*
 * Checks that two AppendString calls on a new form leave both lines in its first control, joined
 * by CRLF with no trailing newline.
 */
using Torritix.NamedPipeRPC;
using Xunit;

namespace Torritix.NamedPipeRPC.Tests
{
    public class NamedPipeMainFormTests
    {
        [Fact]
        public void AppendStringJoinsLinesInTheLogBox()
        {
            using (NamedPipeMainForm form = new NamedPipeMainForm())
            {
                form.AppendString("first");
                form.AppendString("second");

                Assert.Equal("first\r\nsecond", form.Controls[0].Text);
            }
        }
    }
}
