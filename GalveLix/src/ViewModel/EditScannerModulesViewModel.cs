/*
 * Dialog for a scanner's modules, up to four, addressed by index 0 to 3 and named A to D.
 * InitializeAsync must run before the dialog is used: it reads the module count and firmware
 * version, then creates and reads one ScannerModuleSettings per present module. ContinueAsync
 * writes the present modules back in order A to D and closes the dialog.
 */
using Ixbelio.DevicesAsync;
using Ixbelio.Framework;
using System;
using System.Threading.Tasks;

namespace GalveLix.ViewModel
{
    public class EditScannerModulesViewModel : OkCancelAsyncViewModel
    {
        private ScannerComm _comm;
        private int _maxModules;

        public EditScannerModulesViewModel(ScannerComm comm) {
            _comm = comm;
        }

        /// <summary>
        /// Module A is always built, and B to D only when the reported count exceeds their index.
        /// For example, a count of 2 gives A and B, a count of 0 or 1 still gives A, and counts
        /// above 4 give only the four.
        /// </summary>
        public async Task InitializeAsync() {
            _maxModules = await _comm.RepeatAsync(() => {
                return _comm.ReadMaxModules();
            });

            FirmwareVersion firmware = await _comm.RepeatAsync(() => {
                return _comm.ReadFirmwareVersion();
            });

            ModuleASettings = new ScannerModuleSettings(_comm, 0, firmware);
            await ModuleASettings.InitializeAsync();

            if (_maxModules > 1) {
                ModuleBSettings = new ScannerModuleSettings(_comm, 1, firmware);
                await ModuleBSettings.InitializeAsync();
            }
            if (_maxModules > 2) {
                ModuleCSettings = new ScannerModuleSettings(_comm, 2, firmware);
                await ModuleCSettings.InitializeAsync();
            }
            if (_maxModules > 3) {
                ModuleDSettings = new ScannerModuleSettings(_comm, 3, firmware);
                await ModuleDSettings.InitializeAsync();
            }
        }

        public bool HasModuleA {
            get {
                return true;
            }
        }

        public bool HasModuleB {
            get {
                return _maxModules > 1;
            }
        }

        public bool HasModuleC {
            get {
                return _maxModules > 2;
            }
        }

        public bool HasModuleD {
            get {
                return _maxModules > 3;
            }
        }

        public ScannerModuleSettings ModuleASettings
        {
            get;
            private set;
        }

        public ScannerModuleSettings ModuleBSettings
        {
            get;
            private set;
        }

        public ScannerModuleSettings ModuleCSettings
        {
            get;
            private set;
        }

        public ScannerModuleSettings ModuleDSettings
        {
            get;
            private set;
        }

        /// <summary>
        /// Uses the same HasModule tests as InitializeAsync, so only modules that were built are
        /// written; a failing write stops the remaining writes and the close.
        /// </summary>
        protected override async Task ContinueAsync() {
            if (HasModuleA) {
                await ModuleASettings.SetSettings();
            }
            if (HasModuleB) {
                await ModuleBSettings.SetSettings();
            }
            if (HasModuleC) {
                await ModuleCSettings.SetSettings();
            }
            if (HasModuleD) {
                await ModuleDSettings.SetSettings();
            }
            CloseViewCommand.Execute(null);
        }
    }
}
