/*
 * Checks preset fields by registering a handler on ReplaceInteraction that records the old and new
 * names it is asked about and answers with the test's replace flag. ChooseAtAsync asks this
 * question only when the pick would overwrite different, non-empty text, and a refusal keeps the
 * text. The exit-node test checks that empty text and "freedom" both count as freedom.
 */
using ServiceLib.Resx;
using ServiceLib.ViewModels;
using Xunit;

namespace ServiceLib.Tests;

public class PresetFieldViewModelTests
{
    [Theory]
    // Empty text, or a pick that changes nothing: no question.
    [InlineData("", 1, true, null, "happy-eyeballs")]
    [InlineData("happy-eyeballs", 1, false, null, "happy-eyeballs")]
    // A preset's value is named by the preset; a typed text by itself. A refusal keeps the text.
    [InlineData("ipv4-first", 1, true, "TbAetherIpv4First", "happy-eyeballs")]
    [InlineData("my-mode", 3, false, "my-mode", "my-mode")]
    [InlineData("ipv6-first", 0, true, "TbAetherIpv6First", "")]
    public async Task ChoosingAPresetAsksBeforeReplacingAnotherText(string text, int pick, bool replace, string? oldName, string expected)
    {
        var field = PresetFieldViewModel.DialMode();
        field.Text = text;
        (string oldName, string newName)? asked = null;
        field.ReplaceInteraction.RegisterHandler(interaction =>
        {
            asked = interaction.Input;
            interaction.SetOutput(replace);
        });

        await field.ChooseAtAsync(pick);

        Assert.Equal(expected, field.Text);
        // Preset values are named by a resource key, but a typed text like "my-mode" has no
        // resource, so GetString returns null and the raw text is expected.
        var expectedOld = oldName is null ? null : ResUI.ResourceManager.GetString(oldName) ?? oldName;
        Assert.Equal(expectedOld, asked?.oldName);
        if (asked is { } question)
        {
            // The new name offered is the picked preset's display name, taken from PickNames at
            // the same index.
            Assert.Equal(field.PickNames[pick], question.newName);
        }
    }

    [Theory]
    [InlineData("", true)]
    [InlineData("freedom", true)]
    [InlineData("socks://127.0.0.1:10808", false)]
    public void ExitNodeIsFreedomWhileEmptyOrFreedom(string text, bool freedom)
    {
        Assert.Equal(freedom, new ExitNodeFieldViewModel { Text = text }.IsFreedom);
    }
}
