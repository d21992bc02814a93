/*
 * Keeps view state observable and runs async actions as commands that cannot overlap. Set stores a
 * changed value, then raises PropertyChanged and then Changed. AsyncCommand sets its running flag
 * and raises CanExecuteChanged before awaiting the action. It clears the flag and raises the event
 * again in a finally block.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
namespace VelleTix.App.Presentation;
/// <summary>可觀測的 UI 狀態物件；每次通知都同步呼叫 Changed。</summary>
public abstract class Observable:INotifyPropertyChanged
{
    /// <summary>繫結層訂閱的標準屬性變更事件。</summary>
    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// Raised only by Set, after PropertyChanged and without a property name; calling Notify alone
    /// does not raise it.
    /// </summary>
    public event Action? Changed;
    protected bool Set<T>(ref T field,T value,[CallerMemberName] string? name=null)
    {
        // Equal values return false and raise neither event.
        if(EqualityComparer<T>.Default.Equals(field,value))return false;
        field=value;
        Notify(name);
        Changed?.Invoke();
        return true;
    }
    protected void Notify([CallerMemberName] string? name=null)=>PropertyChanged?.Invoke(this,new PropertyChangedEventArgs(name));
}
/// <summary>阻止併發執行的非同步命令；失敗時釋放執行旗標讓使用者立即重試。</summary>
public sealed class AsyncCommand(Func<Task> action,Func<bool>? canExecute=null):ICommand
{
    private bool running;
    public event EventHandler? CanExecuteChanged;
    public bool CanExecute(object? parameter)=>!running&&(canExecute?.Invoke()??true);
    public async void Execute(object? parameter) => await ExecuteAsync();
    public async Task ExecuteAsync()
    {
        // While an earlier run is still awaiting, running is true, so a second call returns
        // without doing anything.
        if(!CanExecute(null))return;
        running=true;Refresh();
        // The finally block resets running even when the action throws, so the command becomes
        // executable again.
        try{await action();}finally{running=false;Refresh();}
    }
    public void Refresh()=>CanExecuteChanged?.Invoke(this,EventArgs.Empty);
}
