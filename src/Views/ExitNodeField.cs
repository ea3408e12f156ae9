namespace v2rayN.Views;

/// <summary>
/// The exit node field: a PresetField shown with an ExitNodeFieldViewModel, whose presets are the exit
/// nodes. It has no XAML of its own.
/// </summary>
public class ExitNodeField : PresetField
{
}
