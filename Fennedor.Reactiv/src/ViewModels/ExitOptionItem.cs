/*
 * One power-menu entry: its Name follows the current culture, and Select runs the callback
 * supplied by its owner.
 */
using System;
using System.Reactive.Linq;
using ReactiveUI;
using Fennedor.Helpers;

#nullable enable

namespace Fennedor.Reactiv.ViewModels;

public class ExitOptionItem : SettingsSelectionBase
{
    public ExitOptionItem(PlayerSettings playerSettings, string icon, string name, Action callback)
        : base(playerSettings, name, icon)
    {
        Callback = callback;
        // Each culture change translates the original name key again into Name.
        LocalizationProviderHelper.Instance.CurrentCultureObservable
                    .SubscribeOn(RxApp.MainThreadScheduler)
                    .Subscribe(x => Name = GetTranslationSafely(name));
    }

    public void Select() => Callback.Invoke();

    public Action Callback { get; }
}
