using ReactiveUI;

namespace v2rayN.Base;

/// <summary>
/// The base of the program's windows: a ReactiveUI window for its view model.
/// </summary>
public class WindowBase<TViewModel> : ReactiveWindow<TViewModel>
    where TViewModel : class
{
}
