namespace v2rayN.Desktop.Views;

/// <summary>
/// The exit node field: a preset field over an ExitNodeFieldViewModel.
/// </summary>
public class ExitNodeField : PresetField
{
}
