/*
 * Declares an empty base class deriving from ReactiveUI's ReactiveObject.
 */
using ReactiveUI;

namespace FD2GUI.ViewModels;

public class ViewModelBase : ReactiveObject;
