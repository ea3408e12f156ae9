using ReactiveUI;
using ReactiveUI.Primitives;
using ServiceLib.Resx;

namespace ServiceLib.ViewModels;

/// <summary>
/// The exit node field: empty or <c>freedom</c> leaves traffic directly; any other value sends it
/// on through that proxy.
/// </summary>
public class ExitNodeFieldViewModel : PresetFieldViewModel
{
    public const string Freedom = "freedom";

    public ExitNodeFieldViewModel()
        : base([(ResUI.TbAetherNone, string.Empty), (ResUI.TbAetherFreedom, Freedom), (ResUI.TbAetherLocalSocks, "socks://127.0.0.1:10808")],
            ResUI.TbAetherChooseExitNode)
    {
        this.WhenAnyValue(x => x.Text).Subscribe(_ => this.RaisePropertyChanged(nameof(IsFreedom)));
    }

    /// <summary>True while the text is empty or <c>freedom</c>.</summary>
    public bool IsFreedom => Text.Length == 0 || Text == Freedom;
}
