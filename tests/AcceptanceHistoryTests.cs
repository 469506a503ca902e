/*
 * Checks how an AcceptanceHistory built from chat text splits it into the text before a PowerShell
 * command, the command and the text after, for colon, no-space and backtick forms.
 */
using Xunit;

namespace AutomationProject.Tests
{
    public class AcceptanceHistoryTests
    {
        /// <summary>
        /// The last three cases expect no split: the whole text stays in the prefix, and the
        /// command and suffix are empty.
        /// </summary>
        [Theory]
        [InlineData("Run pwsh command?: Get-ChildItem. Press Allow to run", "Run pwsh command?: ", "Get-ChildItem", ". Press Allow to run")]
        [InlineData("Run pwsh command:Get-Date. Press Allow", "Run pwsh command:", "Get-Date", ". Press Allow")]
        [InlineData("Run pwsh `ls -la` now", "Run pwsh ", "ls -la", " now")]
        [InlineData("Run bash command: ls. Press Allow", "Run bash command: ls. Press Allow", "", "")]
        [InlineData("one two three four five six pwsh command: ls", "one two three four five six pwsh command: ls", "", "")]
        [InlineData("", "", "", "")]
        public void SplitsChatTextAroundThePowerShellCommand(string chatText, string prefix, string command, string suffix)
        {
            var entry = new AcceptanceHistory { FullPrompt = chatText };

            // Comparing one tuple of all three parts reports every mismatching part in a single
            // failure.
            Assert.Equal((prefix, command, suffix), (entry.PromptPrefix, entry.PowerShellCommand, entry.PromptSuffix));
        }
    }
}
