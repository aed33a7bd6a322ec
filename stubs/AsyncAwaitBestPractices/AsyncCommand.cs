// Stand-in for the AsyncAwaitBestPractices and AsyncAwaitBestPractices.MVVM packages: AsyncCommand and SafeFireAndForget.
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows.Input;

namespace AsyncAwaitBestPractices
{
    /// <summary>
    /// Commands run their task through SafeFireAndForget, which traces a failure; unlike the
    /// packages, this stub takes no onException handler.
    /// </summary>
    public static class SafeFireAndForgetExtensions
    {
        /// <summary>Runs the task without awaiting it; an exception is traced, not thrown.</summary>
        public static async void SafeFireAndForget(this Task task, bool continueOnCapturedContext = false)
        {
            try
            {
                await task.ConfigureAwait(continueOnCapturedContext);
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }
        }
    }
}

namespace AsyncAwaitBestPractices.MVVM
{
    public interface IAsyncCommand : ICommand
    {
        Task ExecuteAsync();

        void RaiseCanExecuteChanged();
    }

    public class AsyncCommand : IAsyncCommand
    {
        readonly Func<Task> execute;
        readonly Func<object, bool> canExecute;

        public AsyncCommand(Func<Task> execute, Func<object, bool> canExecute = null)
        {
            this.execute = execute ?? throw new ArgumentNullException(nameof(execute));
            this.canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter) => canExecute?.Invoke(parameter) ?? true;

        public Task ExecuteAsync() => execute();

        public void Execute(object parameter) => ExecuteAsync().SafeFireAndForget();

        public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }
}
