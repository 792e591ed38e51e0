/*
 * Runs the example console program end to end against a local Cloud fake. Typed commands go in
 * through a StringReader, everything printed is caught in a StringWriter, and the asserts search
 * that text and, after a send, the fake's stored vehicle data.
 */
using System.IO;
using SOLNOTEC.Example;
using Xunit;

namespace SOLNOTEC.Tests
{
    public class ExampleTests
    {
        [Fact]
        public void ExampleListsBothCarsAndATypedCommandChangesTheCar()
        {
            using (Cloud cloud = new Cloud())
            {
                StringWriter output = new StringWriter();
                // Commands are separated by newlines, and the last one is quit.
                string typed = "list\nsend " + Cloud.Blue + " limit 75\nquit\n";

                Program.Run(new[] { "--url", cloud.url, "--token", Cloud.Token }, new StringReader(typed), output);

                string text = output.ToString();
                Assert.Contains("checkLogin: True", text);
                Assert.Contains("car: " + Cloud.Blue + " Blue Car", text);
                Assert.Contains("car: " + Cloud.Red + " Red Car asleep", text);
                Assert.Contains("Charge limit 75%", text);
                Assert.Contains("sent: True", text);
                // Checks the fake's stored document as well as the printed reply, so the limit
                // must really have reached it.
                Assert.Equal(75, (int)cloud.Data(Cloud.Blue)["charge_state"]["charge_limit_soc"]);
            }
        }

        [Fact]
        public void ExampleReportsAWrongToken()
        {
            using (Cloud cloud = new Cloud())
            {
                StringWriter output = new StringWriter();

                // Same fake, but a token it does not accept.
                Program.Run(new[] { "--url", cloud.url, "--token", "wrong" }, new StringReader("quit\n"), output);

                Assert.Contains("checkLogin: False", output.ToString());
                Assert.Contains("invalid token", output.ToString());
            }
        }
    }
}
