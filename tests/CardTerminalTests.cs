/*
 * Runs the Drasaren and Evletor console programs through Helpers.Run and checks their printed
 * output for expected lines. Drasaren takes a command, an interface type and its connection
 * values, and for a sale two more values ending with the amount. Good commands must print ERROR :
 * 0 or a success diagnostic; bad ones must print a numbered error and an abort. Evletor takes a
 * reference and a twelve-digit amount and prints Result and ResponseCode lines.
 */
using Xunit;

namespace Enterprise.Tests
{
    public class DrasarenTests
    {
        [Fact]
        public void StartIpInitialisesTheIpInterface()
        {
            string output = Helpers.Run("Drasaren.exe", "start", "IP", "127.0.0.1", "2000", "0");
            Assert.Contains("ERROR : 0", output);
            Assert.Contains("DIAGNOSTIC : Initialised Drasaren IP interface", output);
        }

        [Fact]
        public void StartComInitialisesTheComInterface()
        {
            string output = Helpers.Run("Drasaren.exe", "start", "COM", "COM1", "9600", "0", "1", "8", "0");
            Assert.Contains("ERROR : 0", output);
            Assert.Contains("DIAGNOSTIC : Initialised Drasaren COM interface", output);
        }

        [Fact]
        public void StopClearsTheResources()
        {
            Assert.Contains("DIAGNOSTIC : Cleared Drasaren resources", Helpers.Run("Drasaren.exe", "stop"));
        }

        [Fact]
        public void SaleOverIpIsApprovedForTheAmount()
        {
            // The sale command repeats the start arguments, then adds "none" and the amount, which
            // must come back unchanged in the Amount line.
            string output = Helpers.Run("Drasaren.exe", "sale", "IP", "127.0.0.1", "2000", "0", "none", "12.50");
            Assert.Contains("Successfully connected to Drasaren IP interface", output);
            Assert.Contains("DIAGNOSTIC : SUCCESS", output);
            Assert.Contains("Message Type : 210", output);
            Assert.Contains("Response Code : 00", output);
            Assert.Contains("Amount : 12.50", output);
        }

        [Fact]
        public void SaleOverComIsApprovedForTheAmount()
        {
            // The COM form needs four more values after the port name than the IP form needs after
            // the address, so the amount here is the eleventh argument.
            string output = Helpers.Run("Drasaren.exe", "sale", "COM", "COM1", "9600", "0", "1", "8", "0", "none", "3.20");
            Assert.Contains("Successfully connected to Drasaren COM interface", output);
            Assert.Contains("DIAGNOSTIC : SUCCESS", output);
            Assert.Contains("Amount : 3.20", output);
        }

        /// <summary>
        /// Each case passes the whole command line as one string; Run joins arguments with spaces
        /// and does not quote them, so the program sees them as separate arguments. The empty case
        /// starts the program with no arguments. The last three sale cases vary only the amount:
        /// eleven whole digits, a letter inside, and no decimal point.
        /// </summary>
        [Theory]
        [InlineData("", "ERROR : 1")]
        [InlineData("pay", "ERROR : 2")]
        [InlineData("start IP 127.0.0.1", "ERROR : 3")]
        [InlineData("start USB 1 2 3", "ERROR : 4")]
        [InlineData("start COM COM1 9600 0", "ERROR : 5")]
        [InlineData("sale IP 127.0.0.1 2000", "ERROR : 3")]
        [InlineData("sale USB 1 2 3 4 5", "ERROR : 4")]
        [InlineData("sale COM COM1 9600 0 1 8 0", "ERROR : 5")]
        [InlineData("sale IP 127.0.0.1 2000 0 none 12345678901.50", "ERROR : 7")]
        [InlineData("sale IP 127.0.0.1 2000 0 none 12a.50", "ERROR : 8")]
        [InlineData("sale IP 127.0.0.1 2000 0 none 1250", "ERROR : 9")]
        public void ArgumentErrorsAbort(string args, string error)
        {
            string output = Helpers.Run("Drasaren.exe", args);
            // The trailing newline stops a short code from matching a longer one that starts with
            // the same digits, so ERROR : 1 cannot pass on ERROR : 10.
            Assert.Contains(error + "\n", output);
            Assert.Contains("ACTION : Aborting", output);
            Assert.DoesNotContain("DIAGNOSTIC : SUCCESS", output);
        }
    }

    public class EvletorTests
    {
        [Fact]
        public void SaleIsApproved()
        {
            // The amount is given as twelve digits with no decimal point; fewer digits or an
            // all-zero amount are refused in the cases below.
            string output = Helpers.Run("Evletor.exe", "INV-1001", "000000001250");
            // The newline keeps Result:0 from matching a longer result code such as Result:1008.
            Assert.Contains("Result:0\n", output);
            Assert.Contains("Result Descripton:SUCCESS", output);
            Assert.Contains("ResponseCode:00\nResponseCode Descripton:APPROVAL", output);
            Assert.Contains("ExternalReferenceNumber:INV-1001", output);
            Assert.Contains("TransactionType:1", output);
        }

        /// <summary>
        /// Cases cover a missing amount, a 32-character reference, an amount with fewer than twelve
        /// digits, and an amount of zero; the expected texts match the program's output exactly.
        /// </summary>
        [Theory]
        [InlineData("INV-1", "--Invalid command")]
        [InlineData("INV-1234567890123456789012345678 000000001250", "shouldn't be more than 30 chars")]
        [InlineData("INV-1 1250", "Transaction amount should be 12 digits")]
        [InlineData("INV-1 000000000000", "Result:1008\nResult Descripton:Transaction amount should be grater than 0")]
        public void ErrorsAreReported(string args, string expected)
        {
            string output = Helpers.Run("Evletor.exe", args);
            Assert.Contains(expected, output);
            Assert.DoesNotContain("Result:0\n", output);
        }
    }
}
