/*
 * Adapts an async handler that takes the parameter as a string into a WPF ICommand. While a call
 * is running, CanExecute reports false, and CanExecuteChanged is routed through CommandManager so
 * the UI queries again when Execute starts and ends.
 */
using System;
using System.Reactive;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;

namespace Zenvitor.VideoEditor.Model
{
	/// <summary>
	/// 异步Command
	/// </summary>
	public class AsyncRelayCommand : ICommand
	{
		private readonly Func<string, Task<Unit>> execute;

		private readonly Func<string, bool> canExecute;

		// 正在执行切换
		private long isExecuting;
		public AsyncRelayCommand(Func<string, Task<Unit>> execute, Func<string, bool> canExecute = null)
		{
			this.execute = execute;
			this.canExecute = canExecute ?? (_ => true);
		}


		public event EventHandler CanExecuteChanged
		{
			add => CommandManager.RequerySuggested += value;
			remove => CommandManager.RequerySuggested -= value;
		}


		public void RaiseCanExecuteChanged()
		{
			CommandManager.InvalidateRequerySuggested();
		}

		/// <summary>
		/// 是否正在执行异步执行
		/// </summary>
		/// <param name="parameter"></param>
		/// <returns></returns>
		public bool CanExecute(object parameter)
		{
			// 如果真在执行执行，则直接返回false
			if (Interlocked.Read(ref this.isExecuting) != 0)
			{
				return false;
			}

			// A null parameter reaches canExecute as null; anything else arrives as its ToString()
			// text.
			return this.canExecute(parameter?.ToString());
		}

		/// <summary>
		/// 异步执行参数
		/// </summary>
		/// <param name="parameter"></param>
		public async void Execute(object parameter)
		{
			Interlocked.Exchange(ref this.isExecuting, 1);
			RaiseCanExecuteChanged();
			try
			{
				await this.execute(parameter?.ToString());
			}
			finally
			{
				// Runs even when the handler throws, so the command becomes available again.
				Interlocked.Exchange(ref this.isExecuting, 0);
				RaiseCanExecuteChanged();
			}
		}
	}
}
