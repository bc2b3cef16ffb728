/*
 * Drives the host process end to end and checks the JSON answer for each command number: 8 echoes,
 * 0 initializes, 6 and 7 add and delete a PIN character, 3 sets the PIN, 2 lists, 1 exits, and an
 * unknown number is refused. Every test but the last goes through Host.Run with a null home, so
 * the process keeps the environment's HOME and no test store is prepared.
 */
using Xunit;

namespace Security.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void EchoAnswersWithTheMessage()
        {
            var answer = Host.Run(null, new { command = 8, message = "hola", portClientName = "p1" })[0];

            Assert.Equal(8, answer["command"]);
            Assert.Equal(false, answer["error"]);
            Assert.Equal("hola", answer["message"]);
            Assert.Equal("p1", answer["portClientName"]);
        }

        [Fact]
        public void InitializeAnswersOk()
        {
            var answer = Host.Run(null, new { command = 0, signature = "", domains = "a.com", currentDomain = "https://a.com", caSubjectNames = "CN=Test CA", portClientName = "p1" })[0];

            Assert.Equal(0, answer["command"]);
            Assert.Equal(false, answer["error"]);
        }

        [Fact]
        public void PinCharsAreAddedAndDeleted()
        {
            var answers = Host.Run(null,
                new { command = 6, pinChar = "1", portClientName = "p1" },
                new { command = 6, pinChar = "2", portClientName = "p1" },
                new { command = 7, portClientName = "p1" });

            // Each answer carries the PIN length after its command: one character, then two, then
            // one after the delete.
            Assert.Equal(new object[] { 1, 2, 1 }, answers.ConvertAll(answer => answer["pinLength"]));
            Assert.All(answers, answer => Assert.Equal(false, answer["error"]));
        }

        [Fact]
        public void SetPinAnswersOk()
        {
            var answer = Host.Run(null, new { command = 3, pin = "1234", portClientName = "p1" })[0];

            Assert.Equal(3, answer["command"]);
            Assert.Equal("ok", answer["message"]);
        }

        [Fact]
        public void ListBeforeInitializeIsRefused()
        {
            // Command 2 is sent with no command 0 before it, so the host refuses it.
            var answer = Host.Run(null, new { command = 2, portClientName = "p1" })[0];

            Assert.Equal(true, answer["error"]);
            Assert.Equal("Not initialized", answer["message"]);
        }

        [Fact]
        public void UnknownCommandIsRefused()
        {
            var answer = Host.Run(null, new { command = 42, portClientName = "p1" })[0];

            // An unknown command is answered with command -1, not with the number that was sent.
            Assert.Equal(-1, answer["command"]);
            Assert.Equal(true, answer["error"]);
            Assert.Equal("Comando desconocido: 42", answer["message"]);
        }

        [Fact]
        public void ExitEndsTheProcessWhileItsInputStaysOpen()
        {
            // Standard input stays open, so only command 1 can end the process within the
            // 30-second wait; end of input, which would also end it, is ruled out.
            using (var process = Host.Start(null))
            {
                Host.Send(process, new { command = 1, portClientName = "p1" });

                Assert.True(process.WaitForExit(30000));
            }
        }
    }
}
