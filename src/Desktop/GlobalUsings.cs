global using ReactiveUI;
global using ReactiveUI.Primitives;
global using ServiceLib.Enums;
global using ServiceLib.Models;
global using ServiceLib.ViewModels;
