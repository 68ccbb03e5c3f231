/*
 * Drives the firmware update dialog. InitializeAsync reads each device's firmware version and
 * groups the devices by application type. Each group gets its own device-and-file picker that
 * accepts .kufl files and is validated by CheckFileValid. Continue pairs every selected device
 * with its group's parsed file and hands the list to MultiUpdaterViewModel, recording whether
 * anything was updated. FirmwareGroups is null until InitializeAsync completes, so it must run
 * before CanContinue or Continue are used.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Ixbelio.DevicesAsync;
using Ixbelio.Framework;
using Ixbelio.WpfControls;

namespace GalveLix.ViewModel
{
    public class ChooseUpdateViewModel : OkCancelViewModel
    {
        public ChooseUpdateViewModel()
        {
            this.Name = "Update Firmware";
            this.Updated = false;
        }

        public async Task InitializeAsync(IEnumerable<DeviceViewModel> devices)
        {
            var groupedDevices = new Dictionary<string, List<DeviceViewModel>>();

            foreach (var device in devices)
            {
                // Devices are read one after another, each awaited; an exception from any read
                // ends initialization before FirmwareGroups is built.
                var info = await device.Comm.ReadFirmwareVersion();
                if (!groupedDevices.ContainsKey(info.AppType))
                {
                    var deviceList = new List<DeviceViewModel>();
                    groupedDevices.Add(info.AppType, deviceList);
                }
                groupedDevices[info.AppType].Add(device);
            }

            this.FirmwareGroups = new List<ChooseDeviceActionViewModel>();

            // With a single group the prompt is generic; with two application types there are two
            // pickers, each labelled with its own type.
            var single = groupedDevices.Count == 1;
            foreach (var group in groupedDevices)
            {
                var message = single ? "Please select the devices whose firmware you would like to update:" : string.Format("Firmware type: {0}", group.Key);
                var firmwareGroup = new ChooseDeviceActionViewModel(group.Value, this.CheckFileValid, message, "Ixbelio FLASH file", ".kufl", "Ixbelio FLASH file|*.kufl|All files|*.*");
                this.FirmwareGroups.Add(firmwareGroup);
            }
        }

        public List<ChooseDeviceActionViewModel> FirmwareGroups { get; private set; }

        protected override bool CanContinue
        {
            get
            {
                // Returns true only when some group has selected devices and every group with a
                // selection has a valid file; one valid group with another untouched gives true,
                // while a second group that is ticked but has no file gives false.
                var atLeastOneFileLoaded = false;
                foreach (var group in this.FirmwareGroups)
                {
                    if (group.IsSelected)
                    {
                        atLeastOneFileLoaded = true;
                        if (!group.IsValid)
                        {
                            return false;
                        }
                    }
                }
                return atLeastOneFileLoaded;
            }
        }

        /// <summary>
        /// Fails with a message when the file lacks a target CPU or either application sector set,
        /// when its firmware type differs from the device's, or when loading it throws.
        /// </summary>
        private bool CheckFileValid(DeviceViewModel device, string fileName)
        {
            try
            {
                var hex = new HexFile(fileName);
                if (hex.TargetCpu == null || hex.M3AppSectors == null || hex.C28AppSectors == null)
                {
                    WindowController.Show(new MessageViewModel(string.Format("{0} is not a valid Ixbelio FLASH file.", Path.GetFileName(hex.FileName)), "Error"), true);
                    return false;
                }
                if (hex.AppFirmwareType != device.Firmware.AppType)
                {
                    WindowController.Show(new MessageViewModel("The Ixbelio FLASH file is not the correct type for this hardware.", "Error"), true);
                    return false;
                }
                return true;
            }
            catch (Exception)
            {
                WindowController.Show(new MessageViewModel("Error reading file", "Error"), true);
                return false;
            }
        }

        protected override void Continue()
        {
            var list = new List<Tuple<HexFile, DeviceViewModel>>();
            foreach (var group in this.FirmwareGroups)
            {
                if (group.IsSelected && group.IsValid)
                {
                    // The file is parsed again from its path, and one HexFile instance is shared
                    // by every device in the group.
                    var hex = new HexFile(group.FileName);
                    foreach (var device in group.SelectedDevices)
                    {
                        list.Add(new Tuple<HexFile, DeviceViewModel>(hex, device));
                    }
                }
            }

            // If no group qualifies, the view simply closes and Updated stays false.
            if (list.Count > 0)
            {
                var updater = new MultiUpdaterViewModel(list);
                WindowController.Show(updater, true);
                // Read from the updater after Show returns.
                this.Updated = updater.Updated;
            }

            base.CloseViewCommand.Execute(null);            
        }

        public bool Updated { get; protected set; }
    }
}
