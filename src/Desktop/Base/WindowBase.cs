using ReactiveUI.Avalonia;

namespace v2rayN.Desktop.Base;

/// <summary>
/// The base of the program's windows: a reactive window over its view model.
/// </summary>
public class WindowBase<TViewModel> : ReactiveWindow<TViewModel> where TViewModel : class
{
}
