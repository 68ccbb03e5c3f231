/*
 * Runs a caller-supplied asynchronous action from a dialog and closes the dialog when the action
 * completes. GoCommand starts Go, which moves Started, InProgress, Done and Status through their
 * states around the action, then closes through Continue with OK set.
 */
using System;
using System.Threading.Tasks;

namespace GalveLix.ViewModel
{
	using System.Windows.Input;
	using Ixbelio.Framework;
	using Ixbelio.WpfControls;
	
	public class SensorLoadViewModel : OkCancelViewModel
	{
		private Func<Task> _go;
		private bool _started;
		private bool _inProgress;
		private bool _done;
		private string _status;
		private RelayCommand _goCommand;

		public SensorLoadViewModel(Func<Task> go, string query, string message)
		{
			_go = go;
			Status = "";
			Query = query;
			Message = message;
			OK = false;
			Started = false;
			InProgress = false;
			Done = false;
		}

		public string Query { get; private set; }

		public string Message { get; private set; }

		public bool OK { get; private set; }

		public bool Started
		{
			get { return _started; }
			set
			{
				_started = value;
				NotifyPropertyChanged("Started");
			}
		}

		public bool InProgress
		{
			get { return _inProgress; }
			set
			{
				_inProgress = value;
				NotifyPropertyChanged("InProgress");
			}
		}

		public bool Done
		{
			get { return _done; }
			set
			{
				_done = value;
				NotifyPropertyChanged("Done");
			}
		}

		public string Status
		{
			get { return _status; }
			set
			{
				_status = value;
				NotifyPropertyChanged("Status");
			}
		}

		public ICommand GoCommand
		{
			get
			{
				if (_goCommand == null)
				{
					// The command is created on first access and then reused.
					_goCommand = new RelayCommand(async x => { await this.Go(); });
				}
				return _goCommand;
			}
		}

		protected override void Continue()
		{
			OK = true;
			this.CloseViewCommand.Execute(null);
		}

		private async Task Go()
		{
			Started = true;
			InProgress = true;
			Status = "Please wait...";

			// If the action throws, the steps after this await do not run, and the dialog stays in
			// its in-progress state.
			await _go.Invoke();

			Status = "Done!";
			InProgress = false;
			Done = true;
			// The pause keeps "Done!" visible for 1.5 seconds before the dialog closes itself.
			await Task.Delay(1500);
			Continue();
		}
	}
}
