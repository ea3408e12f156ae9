using ReactiveUI;
using ServiceLib.Resx;

namespace ServiceLib.ViewModels;

/// <summary>
/// A text field with named presets: the presets' names fill the pick menu, and the name of the
/// preset whose value the text holds is shown beside it. The first preset is "None", with an
/// empty value.
/// </summary>
public class PresetFieldViewModel : ReactiveObject
{
    private readonly IReadOnlyList<(string Name, string Value)> _presets;
    private string _text = string.Empty;

    public PresetFieldViewModel(IReadOnlyList<(string Name, string Value)> presets, string chooseTip)
    {
        _presets = presets;
        ChooseTip = chooseTip;
        PickNames = presets.Select(p => p.Name).ToList();
    }

    /// <summary>The final mask field: None and two UDP noise presets.</summary>
    public static PresetFieldViewModel FinalMask() => new(
    [
        (ResUI.TbAetherNone, string.Empty),
        (ResUI.TbAetherNoiseLight, """{"noise":[{"type":"rand","packet":"10-20","delay":"10-16"}]}"""),
        (ResUI.TbAetherNoiseHeavy, """{"noise":[{"type":"rand","packet":"50-100","delay":"5-10"},{"type":"rand","packet":"100-200","delay":"10-20"}]}""")
    ], ResUI.TbAetherChooseFinalMask);

    /// <summary>The dial mode field: None and the three ways of picking an address family.</summary>
    public static PresetFieldViewModel DialMode() => new(
    [
        (ResUI.TbAetherNone, string.Empty),
        (ResUI.TbAetherHappyEyeballs, "happy-eyeballs"),
        (ResUI.TbAetherIpv4First, "ipv4-first"),
        (ResUI.TbAetherIpv6First, "ipv6-first")
    ], ResUI.TbAetherChooseDialMode);

    public string Text
    {
        get => _text;
        set
        {
            this.RaiseAndSetIfChanged(ref _text, value ?? string.Empty);
            this.RaisePropertyChanged(nameof(HeldName));
        }
    }

    /// <summary>The name of the preset whose value equals Text, else empty.</summary>
    public string HeldName => _presets.FirstOrDefault(p => p.Value == Text).Name ?? string.Empty;

    public IReadOnlyList<string> PickNames { get; }

    public string ChooseTip { get; }

    /// <summary>Asks whether to replace the text: input (oldName, newName), output true to replace.</summary>
    public Interaction<(string oldName, string newName), bool> ReplaceInteraction { get; } = new();

    /// <summary>
    /// Sets Text to preset <paramref name="index"/>'s value, asking first when a non-empty text
    /// would change; a refusal leaves Text alone.
    /// </summary>
    public async Task ChooseAtAsync(int index)
    {
        var (name, value) = _presets[index];
        if (Text.Length > 0 && Text != value)
        {
            var oldName = HeldName.Length > 0 ? HeldName : Text;
            if (!await ReplaceInteraction.Handle((oldName, name)))
            {
                return;
            }
        }
        Text = value;
    }
}
