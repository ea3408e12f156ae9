namespace ServiceLib.Base;

/// <summary>
/// Opens the window that belongs to a view model, modally; set by the front-end.
/// </summary>
public interface IWindowDialog
{
    Task<bool> ShowDialogAsync<TViewModel>(TViewModel vm);
}
