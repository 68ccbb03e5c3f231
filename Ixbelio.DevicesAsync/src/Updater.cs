/*
 * Flashes firmware from a HexFile onto a device with two cores, M3 and C28, through its boot
 * loader, and reports progress through events. UpdateFirmware drives the run: it switches the
 * device from its application into a boot loader link (UDP or serial), then calls UpdateApp, which
 * erases and writes flash sectors core by core. UpdateApp may also rewrite the inactive boot
 * loader, and it finishes with a done command and a reset. The private command methods each send
 * one packet over the shared _bootComm stream and read back a 32-bit status. _currentBootVersion,
 * Progress and Total are shared state carried through that sequence. UpdateApp needs _bootComm set
 * first, and UpdateBootLoader needs _currentBootVersion, which UpdateApp reads.
 */
using Ixbelio.CommAsync;
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace Ixbelio.DevicesAsync
{
	/// <summary>
	/// Holds one link, one hex file and one progress count, so one instance serves one update at a
	/// time; the async methods all share _bootComm without locking.
	/// </summary>
	public sealed class Updater
	{
		#region Fields and Events

		public event EventHandler<UpdaterEventArgs> ProgressChanged;
		public event EventHandler<UpdaterEventArgs> UpdateStarted;
		public event EventHandler<UpdaterEventArgs> UpdateEnded;

		/// <summary>
		/// Link used while the device runs its application; only its stream, address and type are
		/// read to reach the boot loader.
		/// </summary>
		private DeviceComm _comm;
		private HexFile _hexFile;
		/// <summary>
		/// Boot loader link that every flash command goes through; null until CreateBootComm
		/// succeeds or UpdateFirmware finds _comm is already a boot comm.
		/// </summary>
		private BootComm _bootComm;
		/// <summary>
		/// Filled by UpdateApp; it picks the UDP port and which boot loader copy UpdateBootLoader
		/// may overwrite.
		/// </summary>
		private BootVersion _currentBootVersion;

		public const uint ErrorOK = 0x00002468;            // No error, Command received successfully
		public const uint ErrorState = 0x00005810;	        // Command not allowed in current state
		public const uint ErrorUnrecognized = 0x00008302;	// Command was not recognized
		public const uint ErrorChecksum = 0x00007643;	    // Section checksum failed
		public const uint ErrorBadWrite = 0x00009212;      // Flash Write failed (timeout on M3 return value or C28 write verify failed)
		/// <summary>
		/// Returned by the command methods themselves when a read or write throws TimeoutException,
		/// after the stream has been reconnected.
		/// </summary>
		public const uint ErrorTimeout = 0x00003456;		// Command timeout - internal use only

		#endregion

		#region Constructors

		/// <summary>
		/// Total starts at 1 and Progress at 0; UpdateFirmware resets both before it does any work.
		/// </summary>
		public Updater(DeviceComm comm, HexFile hexFile)
		{
			_comm = comm;
			_hexFile = hexFile;
			this.Total = 1;
			this.Progress = 0;
		}

		#endregion

		#region Event Handling

		private void OnProgressChanged(bool? success, string message, int progress, int total)
		{
			if (this.ProgressChanged != null)
			{
				this.ProgressChanged(this, new UpdaterEventArgs(success, message, progress, total));
			}
		}

		private void OnUpdateStarted(bool? success, string message, int progress, int total)
		{
			if (this.UpdateStarted != null)
			{
				this.UpdateStarted(this, new UpdaterEventArgs(success, message, progress, total));
			}
		}

		/// <summary>
		/// Set by the first OnUpdateEnded call and cleared at the start of each UpdateFirmware run,
		/// so any later end report in the same run is dropped, for example the generic failure
		/// UpdateFirmware raises after WriteSectors has already raised its own.
		/// </summary>
		private bool _ended;

		/// <summary>
		/// Disposes the UDP multi-client before raising the event, so every end of the update,
		/// success or failure, releases the Ethernet link. Only the first end of an update is
		/// raised.
		/// </summary>
		private void OnUpdateEnded(bool? success, string message, int progress, int total)
		{
			if (_ended)
			{
				return;
			}
			_ended = true;

			if (_bootComm != null)
			{
				if (_bootComm.Stream is UdpMultiClientLineStream)
				{
					(_bootComm.Stream as UdpMultiClientLineStream).MultiClient.Dispose();
				}
			}

			if (this.UpdateEnded != null)
			{
				this.UpdateEnded(this, new UpdaterEventArgs(success, message, progress, total));
			}
		}

		#endregion

		#region Commands
		/// <summary>
		/// Device type given to the boot comm, parsed from the hex file's BootAType string.
		/// </summary>
		private DeviceType BootDeviceType
		{
			get { return FirmwareVersion.DeviceTypeFromString(_hexFile.BootAType); }
		}

		/// <summary>
		/// Reads exactly four reply bytes and converts them in host byte order, so the device's
		/// status word must match that order to equal one of the Error constants.
		/// </summary>
		private async Task<uint> GetResponseU32()
		{
			// must discard buffer prior to calling
			byte[] resp = new byte[4];
			await _bootComm.Stream.ReadBytesAsync(resp, 0, 4);
			return BitConverter.ToUInt32(resp, 0);
		}

		/// <summary>
		/// Each command method below discards pending input, writes its packet and reads one status
		/// word; discarding first keeps a late reply to an earlier command from being read as this
		/// one's status.
		/// </summary>
		private async Task<uint> StartUpdate(Core core)
		{
			CommandPacket packet = new StartPacket(core);
			try
			{
				await _bootComm.Stream.DiscardInBufferAsync();
				await _bootComm.Stream.WriteBytesAsync(packet.BinaryFormat, 0, packet.BinaryFormat.Length);
				return await GetResponseU32();
			}
			catch (TimeoutException)
			{
				// The stream is reconnected before returning, so the next command starts on a
				// fresh connection.
				await _bootComm.Stream.ReconnectAsync();
				return Updater.ErrorTimeout;
			}
		}

		private async Task<uint> StopUpdate(Core core)
		{
			CommandPacket packet = new StopPacket(core);
			try
			{
				await _bootComm.Stream.DiscardInBufferAsync();
				await _bootComm.Stream.WriteBytesAsync(packet.BinaryFormat, 0, packet.BinaryFormat.Length);
				return await GetResponseU32();
			}
			catch (TimeoutException)
			{
				await _bootComm.Stream.ReconnectAsync();
				return Updater.ErrorTimeout;
			}
		}

		private async Task<uint> FinishUpdate()
		{
			CommandPacket packet = new DonePacket(Core.M3);
			try
			{
				await _bootComm.Stream.DiscardInBufferAsync();
				await _bootComm.Stream.WriteBytesAsync(packet.BinaryFormat, 0, packet.BinaryFormat.Length);
				return await GetResponseU32();
			}
			catch (TimeoutException)
			{
				await _bootComm.Stream.ReconnectAsync();
				return Updater.ErrorTimeout;
			}
		}

		private async Task<uint> EraseFlashSector(char sector, Core core)
		{
			CommandPacket packet = new ErasePacket(sector, core, _hexFile.TargetCpu.Value);
			try
			{
				await _bootComm.Stream.DiscardInBufferAsync();
				await _bootComm.Stream.WriteBytesAsync(packet.BinaryFormat, 0, packet.BinaryFormat.Length);
				return await GetResponseU32();
			}
			catch (TimeoutException)
			{
				await _bootComm.Stream.ReconnectAsync();
				return Updater.ErrorTimeout;
			}
		}

		private async Task<bool> CheckFlashSector(SectorData sector, Core core)
		{
			// The sum is computed locally from the hex data before the request and compared with
			// the device's reply; any mismatch or timeout returns false, which WriteSectors treats
			// as a reason to erase and rewrite the sector.
			uint sum = sector.GetCheckSum();
			CommandPacket packet = new GetCheckSumPacket(sector.SectorName, core, _hexFile.TargetCpu.Value);
			try
			{
				await _bootComm.Stream.DiscardInBufferAsync();
				await _bootComm.Stream.WriteBytesAsync(packet.BinaryFormat, 0, packet.BinaryFormat.Length);
				uint val = await GetResponseU32();
				return sum == val;
			}
			catch (TimeoutException)
			{
				await _bootComm.Stream.ReconnectAsync();
				return false;
			}
		}

		private async Task<uint> WriteFlash(uint address, byte[] values, Core core)
		{
			CommandPacket packet = new WritePacket(address, values, core);
			try
			{
				await _bootComm.Stream.DiscardInBufferAsync();
				await _bootComm.Stream.WriteBytesAsync(packet.BinaryFormat, 0, packet.BinaryFormat.Length);
				return await GetResponseU32();
			}
			catch (TimeoutException)
			{
				await _bootComm.Stream.ReconnectAsync();
				return Updater.ErrorTimeout;
			}
		}

		/// <summary>
		/// Swallows IO and timeout errors from the reset with a 4000 argument, since the device may
		/// drop the link while it restarts; the result is always true.
		/// </summary>
		private async Task<bool> Reset()
		{
			try
			{
				await _bootComm.Reset(4000);
			}
			catch (System.IO.IOException)
			{
			}
			catch (TimeoutException)
			{
			}

			return true;
		}

		/// <summary>
		/// When message is false, a failed start returns false without raising UpdateEnded, so the
		/// caller can try another port first; the 100 ms wait still follows such a failure.
		/// </summary>
		private async Task<bool> Start(Core core, bool message)
		{
			this.OnProgressChanged(null, string.Format("Initializing {0} FLASH pump", core.ToString()), this.Progress, this.Total);
			uint stat = await this.StartUpdate(core);

			if (stat != Updater.ErrorOK && message)
			{
				// FW update was OK before calling function, but error occured
				this.OnUpdateEnded(false, "Could not properly communicate with the device.", this.Progress, this.Total);
				return false;
			}

			await Task.Delay(100);

			return stat == Updater.ErrorOK;
		}

		/// <summary>
		/// Unlike Start, any failure here ends the update; after success it waits 1000 ms before
		/// the next command.
		/// </summary>
		private async Task<bool> Stop(Core core)
		{
			this.OnProgressChanged(null, string.Format("Releasing {0} FLASH pump", core.ToString()), this.Progress, this.Total);
			uint stat = await this.StopUpdate(core);

			if (stat != Updater.ErrorOK)
			{
				// FW update was OK before calling function, but error occured
				this.OnUpdateEnded(false, "Could not properly communicate with the device.", this.Progress, this.Total);
				return false;
			}

			await Task.Delay(1000);

			return true;
		}

		/// <summary>
		/// Each sector gets one erase plus up to five retries, six attempts at most; the first
		/// sector that still fails ends the update and later sectors are not tried.
		/// </summary>
		private async Task<bool> EraseSectors(char[] sectorNames, Core core)
		{
			int eraseTryCount = 0;

			foreach (char sector in sectorNames)
			{
				this.OnProgressChanged(null, string.Format("Erasing FLASH sector {0}:{1}", core.ToString(), sector.ToString()), this.Progress, this.Total);

				eraseTryCount = 0;

				uint stat = await this.EraseFlashSector(sector, core);

				while (stat != Updater.ErrorOK && eraseTryCount < 5)
				{
					stat = await this.EraseFlashSector(sector, core);

					++eraseTryCount;
				}

				if (stat != Updater.ErrorOK)
				{
					// FW update was OK before calling function, but error occured
					this.OnUpdateEnded(false, "Could not properly erase the FLASH.", this.Progress, this.Total);
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// Maps each sector name to its hex sector and core, then writes its sections in order. A
		/// sector that reports ErrorBadWrite or fails its checksum is erased and written again from
		/// section 0, with no limit on such restarts; only a failing erase or too many resends
		/// stops it.
		/// </summary>
		private async Task<bool> WriteSectors(char[] sectorNames, CodeSector sectors)
		{
			int eraseTryCount = 0;
			int timeoutTryCount = 0;

			this.OnProgressChanged(null, "Writing Flash", this.Progress, this.Total);

			Core core;
			SectorData sector;

			foreach (char secnm in sectorNames)
			{
				if (sectors == CodeSector.M3App)
				{
					sector = _hexFile.M3AppSectors[M3FlashSector.GetSectorNum(secnm)];
					core = Core.M3;
				}
				else if (sectors == CodeSector.C28App)
				{
					sector = _hexFile.C28AppSectors[C28FlashSector.GetSectorNum(secnm)];
					core = Core.C28;
				}
				else if (sectors == CodeSector.M3BootA)
				{
					sector = _hexFile.BootASectors[M3FlashSector.GetSectorNum(secnm)];
					core = Core.M3;
				}
				else if (sectors == CodeSector.M3BootB)
				{
					sector = _hexFile.BootBSectors[M3FlashSector.GetSectorNum(secnm)];
					core = Core.M3;
				}
				else
				{
					throw new ArgumentException("Unsupported Core", "core");
				}

				// Sectors with no data in the hex file are skipped entirely, so they are neither
				// written nor checksummed.
				if (!sector.IsEmpty)
				{
					bool restartSector = true;

					this.OnProgressChanged(null, string.Format("Writing FLASH sector {0}", sector.ToString()), this.Progress, this.Total);

					int sectionNum = 0;

					while (restartSector)
					{
						restartSector = false;
						timeoutTryCount = 0;

						while (sectionNum < sector.Sections.Count && restartSector == false)
						{
							SectionData section = sector.Sections[sectionNum];

							if (!section.Empty)
							{
								// Progress text is raised only on every fifth section index, e.g.
								// 0, 5, 10, to limit event traffic.
								if (0 == sectionNum % 5)
								{
									this.OnProgressChanged(null, string.Format("Writing FLASH sector {0}-{1}", sector.ToString(), sectionNum), this.Progress, this.Total);
								}

								// Progress rises by one for each accepted section, so Total must
								// count the non-empty sections that will be written.
								uint ret = await this.WriteFlash(section.Address, section.Data, core);


								switch (ret)
								{
									case Updater.ErrorOK:
										++sectionNum;
										++this.Progress;
										break;
									case Updater.ErrorTimeout:
									case Updater.ErrorChecksum:
									default:
										// Timeouts, checksum errors and any other status resend the
										// same section without advancing; the counter is reset only
										// when a sector restarts, so up to seven resends are allowed
										// per pass.
										if (timeoutTryCount > 5)
										{
											// FW update was OK before calling function, but error occured
											this.OnUpdateEnded(false, "Lost communications with the device.", this.Progress, this.Total);
											return false;
										}
										++timeoutTryCount;
										break;
									// A bad write aborts the pass at once; the inner loop sees
									// restartSector and the erase block below runs.
									case Updater.ErrorBadWrite:
										restartSector = true;
										break;
								}
							}
							else
							{
								// Empty sections are skipped without a write and without counting
								// progress.
								++sectionNum;
							}
						}

						if (!restartSector)
						{
							// Checksum verification runs only after every section of the sector
							// was accepted.
							if (!(await this.CheckFlashSector(sector, core)))
							{
								restartSector = true;
							}
						}

						if (restartSector)
						{
							eraseTryCount = 0;

							this.OnProgressChanged(null, string.Format("Erasing FLASH sector {0}", sector.ToString()), this.Progress, this.Total);

							uint stat = await this.EraseFlashSector(sector.SectorName, core);

							while (stat != Updater.ErrorOK && eraseTryCount < 5)
							{
								this.OnProgressChanged(null, string.Format("Erasing FLASH sector {0}", sector.ToString()), this.Progress, this.Total);

								stat = await this.EraseFlashSector(sector.SectorName, core);

								++eraseTryCount;
							}

							if (stat != Updater.ErrorOK)
							{
								// FW update was OK before calling function, but error occured
								this.OnUpdateEnded(false, "Could not properly erase the FLASH.", this.Progress, this.Total);
								return false;
							}

							// Rewinds Progress by the sector's NumFullSections, because the
							// rewrite starting at section 0 counts those sections again.
							this.Progress -= sector.NumFullSections;
							sectionNum = 0;
						}
					}
				}
			}

			return true;
		}

		/// <summary>
		/// Ethernet devices are found again by MAC after the application link is closed, because
		/// the boot loader answers as a new device. Serial devices keep the same port, switched to
		/// the boot baud rate, 8N1-style parity and stop bits.
		/// </summary>
		public async Task<bool> CreateBootComm(StringBuilder sb)
		{
			this.OnProgressChanged(null, sb.ToString(), this.Progress, this.Total);

			if (_comm is IEthernetDeviceComm)
			{
				// MAC, host IP and address are copied out before the stream is disposed, since the
				// search and the new boot comm need them.
				var macOfComm = (_comm.Stream as IPLineStream).Mac;
				var hostIP = (_comm.Stream as IPLineStream).LocalIP;
				var addressOfComm = _comm.Address;

				_comm.Stream.Dispose();

				IEthernetDeviceComm bootDevice = null;
				int tries = 0;

				// Up to ten rounds, 500 ms apart, each with a new finder; every round appends a
				// dot to the status text.
				while (tries < 10 && bootDevice == null)
				{
					await Task.Delay(500);

					sb.Append(".");
					this.OnProgressChanged(null, sb.ToString(), this.Progress, this.Total);

					IEthernetDeviceComm found = null;

					var finder = new EthernetDeviceFinder(hostIP, true);
					await finder.StartAsync();

					while (true)
					{
						// Devices are taken one at a time until none is returned; any device whose
						// MAC differs is passed over.
						var device = await finder.GetDeviceAsync(BootComm.GetBootType(_comm.Type), System.Threading.CancellationToken.None, 1000);

						if (device == null)
						{
							break;
						}

						if (device.Mac.Equals(macOfComm))
						{
							found = finder.CreateComm(device, true, true, true);

							if (found != null)
							{
								break;
							}
						}
					}

					if (found == null)
					{
						// A finder that produced no comm is disposed here; a successful one stays
						// alive because the new comm is built on its stream.
						finder.Finder.Dispose();
					}

					if (found != null)
					{
						bootDevice = found;

						_bootComm = new UdpBootComm(bootDevice.Stream as UdpMultiClientLineStream, addressOfComm, BootDeviceType, _comm.Type);
					}

					++tries;
				}

				if (bootDevice == null)
				{
					this.OnUpdateEnded(false, "Lost contact with the device.", this.Progress, this.Total);
					return false;
				}
			}
			else
			{
				var serial = (_comm.Stream as SerialLineStream);
				serial.BaudRate = SerialBootComm.BootBaudRate;
				serial.Parity = System.IO.Ports.Parity.None;
				serial.StopBits = System.IO.Ports.StopBits.One;

				_bootComm = new SerialBootComm(serial, _comm.Address, BootDeviceType, _comm.Type);
				int tries = 0;

				// The post-increment leaves tries at 11 only when all ten attempts time out.
				while (tries++ < 10)
				{
					try
					{
						// Reading the boot version only proves the boot loader answers; the value
						// is discarded and UpdateApp reads it again.
						await _bootComm.ReadBootVersion();
						break;
					}
					catch (TimeoutException)
					{
						System.Threading.Thread.Sleep(500);

						sb.Append(".");
						this.OnProgressChanged(null, sb.ToString(), this.Progress, this.Total);
					}
				}

				if (tries > 10)
				{
					// FW update was OK before calling function, but error occured
					this.OnUpdateEnded(false, "Lost contact with the device.", this.Progress, this.Total);
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// Puts the device into program mode, asks the application to start its update, waits about
		/// three seconds with a dot per second, then opens the boot loader link.
		/// </summary>
		public async Task<bool> SetUpdateApp()
		{
			await _comm.SetProgramMode();

			bool update = await UpdateCommands.StartUpdate(_comm);

			if (update)
			{
				StringBuilder sb = new StringBuilder("Starting...");
				this.OnProgressChanged(null, sb.ToString(), this.Progress, this.Total);

				for (int i = 0; i < 3; ++i)
				{
					await Task.Delay(1000);

					sb.Append(".");
					this.OnProgressChanged(null, sb.ToString(), this.Progress, this.Total);
				}

				var res = await this.CreateBootComm(sb);
				if (!res)
				{
					return false;
				}
			}
			else
			{
				// FW update was OK before calling function, but error occured
				this.OnUpdateEnded(false, "Could not start the update process", this.Progress, this.Total);
				return false;
			}

			return true;
		}

		/// <summary>
		/// Overwrites whichever boot loader copy is not running: if BootA is active BootB is
		/// written, otherwise BootA. Total grows by that copy's full sections plus 2 for the two
		/// single-section writes made before WriteSectors.
		/// </summary>
		public async Task<bool> UpdateBootLoader()
		{
			if (_currentBootVersion.Location == BootLoaderLocation.BootA)
			{
				this.Total += _hexFile.NumFullBootBSections + 2;

				char sectorName = M3FlashSector.BootBSector;
				int sectorNum = M3FlashSector.GetSectorNum(sectorName);

				bool stat1 = await this.EraseSectors(new char[] { sectorName }, Core.M3);

				if (!stat1)
				{
					return false;
				}

				// write boot loader, second section first
				SectionData section = _hexFile.BootBSectors[sectorNum].Sections[1];
				// The status of these two writes is not checked; WriteSectors then writes the
				// whole sector again, sections 0 and 1 included, with verification.
				await this.WriteFlash(section.Address, section.Data, Core.M3);
				++this.Progress;

				// write boot loader, first section last, it calls the app hard coded, do not want to call the app until all in memory
				section = _hexFile.BootBSectors[sectorNum].Sections[0];
				await this.WriteFlash(section.Address, section.Data, Core.M3);
				++this.Progress;

				return await this.WriteSectors(new char[] { sectorName }, CodeSector.M3BootB);
			}
			else
			{
				this.Total += _hexFile.NumFullBootASections + 2;

				char sectorName = M3FlashSector.BootASector;
				int sectorNum = M3FlashSector.GetSectorNum(sectorName);

				bool stat1 = await this.EraseSectors(new char[] { sectorName }, Core.M3);

				if (!stat1)
				{
					return false;
				}

				// write boot loader, second section first
				SectionData section = _hexFile.BootASectors[sectorNum].Sections[1];
				await this.WriteFlash(section.Address, section.Data, Core.M3);
				++this.Progress;

				// write boot loader, first section last, it calls the app hard coded, do not want to call the app until all in memory
				section = _hexFile.BootASectors[sectorNum].Sections[0];
				await this.WriteFlash(section.Address, section.Data, Core.M3);
				++this.Progress;

				return await this.WriteSectors(new char[] { sectorName }, CodeSector.M3BootA);
			}
		}

		/// <summary>
		/// Returns true on success, false on a failure that ends the run, and null when the C28
		/// flash pump cannot be started, which UpdateFirmware answers by retrying the whole call.
		/// </summary>
		public async Task<bool?> UpdateApp()
		{
			if (_bootComm.Stream is UdpMultiClientLineStream)
			{
				// start by talking to firmware update boot loader
				(_bootComm.Stream as UdpMultiClientLineStream).SetRemotePort(65001);
			}

			int readBootTry = 0;

			// Up to 52 reads of the boot version with 10 s between them; both IO errors and
			// timeouts are retried, and giving up returns false without raising UpdateEnded.
			while (true)
			{
				try
				{
					_currentBootVersion = await _bootComm.ReadBootVersion();
					break;
				}
				catch (System.IO.IOException)
				{

				}
				catch (TimeoutException)
				{

				}

				if (readBootTry > 50)
				{
					return false;
				}

				++readBootTry;

				await Task.Delay(10000);
			}

			await _bootComm.EnterUpdateMode();

			// Boot loader 2.0 or newer on UDP is reached on port 65003 after entering update mode;
			// older ones stay on 65001. If the first start fails, the other port is tried once and
			// that second failure ends the update.
			if (_bootComm.Stream is UdpMultiClientLineStream)
			{
				// move to programming boot loader
				if (_currentBootVersion >= new BootVersion(BootLoaderLocation.BootA, 2, 0))
				{
					(_bootComm.Stream as UdpMultiClientLineStream).SetRemotePort(65003);
					await _bootComm.Stream.ReconnectAsync();
				}

				bool stat1 = await this.Start(Core.M3, false);

				if (!stat1)
				{
					// may have not already been on the other boot loader when entering mode
					if ((_bootComm.Stream as UdpMultiClientLineStream).RemotePort == 65003)
					{
						(_bootComm.Stream as UdpMultiClientLineStream).SetRemotePort(65001);
					}
					else
					{
						(_bootComm.Stream as UdpMultiClientLineStream).SetRemotePort(65003);
					}

					await _bootComm.Stream.ReconnectAsync();

					stat1 = await this.Start(Core.M3, true);

					if (!stat1)
					{
						return false;
					}
				}
			}
			else
			{
				bool stat1 = await this.Start(Core.M3, true);

				if (!stat1)
				{
					return false;
				}
			}

			// The boot loader is rewritten only when the running version is older than the hex
			// file's BootA version.
			if (_currentBootVersion < _hexFile.BootAVersion)
			{
				bool res = await this.UpdateBootLoader();

				if (!res)
				{
					return false;
				}
			}

			// erase the a and c sectors (except the config and settings) of Core 3
			char sectorName = M3FlashSector.AppCheckSector;
			int sectorNum = M3FlashSector.GetSectorNum(sectorName);

			bool stat = await this.EraseSectors(new char[] { sectorName }, Core.M3);

			if (!stat)
			{
				return false;
			}

			SectionData section = _hexFile.M3AppSectors[sectorNum].Sections[M3FlashSector.AppTypeSection1];
			await this.WriteFlash(section.Address, section.Data, Core.M3);
			++this.Progress;

			section = _hexFile.M3AppSectors[sectorNum].Sections[M3FlashSector.AppTypeSection2];
			await this.WriteFlash(section.Address, section.Data, Core.M3);
			++this.Progress;

			section = _hexFile.M3AppSectors[sectorNum].Sections[M3FlashSector.AppVersionSection];
			await this.WriteFlash(section.Address, section.Data, Core.M3);
			++this.Progress;

			section = _hexFile.M3AppSectors[sectorNum].Sections[M3FlashSector.AppVersionTypeSection];
			await this.WriteFlash(section.Address, section.Data, Core.M3);
			++this.Progress;

			stat = await this.EraseSectors(M3FlashSector.AppSectors, Core.M3);

			if (!stat)
			{
				return false;
			}

			stat = await this.WriteSectors(M3FlashSector.AppSectors, CodeSector.M3App);

			if (!stat)
			{
				return false;
			}

			stat = await this.Stop(Core.M3);

			if (!stat)
			{
				return false;
			}

			try
			{
				// Failure or an exception here yields null rather than false, so the caller
				// restarts the whole UpdateApp sequence.
				stat = await this.Start(Core.C28, false);
			}
			catch (TimeoutException)
			{
				return null;
			}
			catch (System.IO.IOException)
			{
				return null;
			}

			if (!stat)
			{
				return null;
			}

			stat = await this.EraseSectors(C28FlashSector.AppSectors, Core.C28);

			if (!stat)
			{
				return false;
			}

			stat = await this.WriteSectors(C28FlashSector.AppSectors, CodeSector.C28App);

			if (!stat)
			{
				return false;
			}

			stat = await this.Stop(Core.C28);

			if (!stat)
			{
				return false;
			}

			stat = await this.Start(Core.M3, false);

			if (!stat)
			{
				return false;
			}

			// The AppCheckSection is written only after both cores' application sectors are
			// written and the C28 pump is released, and the M3 pump is started again just for this
			// write.
			section = _hexFile.M3AppSectors[sectorNum].Sections[M3FlashSector.AppCheckSection];
			if (await this.WriteFlash(section.Address, section.Data, Core.M3) != Updater.ErrorOK)
			{
				this.OnUpdateEnded(false, "Error encountered while finishing writing Flash memory.  You're device may have been left in a non-operational state..", this.Progress, this.Total);
				return false;
			}

			stat = await this.Stop(Core.M3);

			if (!stat)
			{
				return false;
			}

			uint finish = await this.FinishUpdate();

			if (finish == Updater.ErrorOK)
			{

				// fix up bootloder back to original endpoint
				if (_bootComm.Stream is UdpMultiClientLineStream && _currentBootVersion >= new BootVersion(BootLoaderLocation.BootA, 2, 0))
				{
					(_bootComm.Stream as UdpMultiClientLineStream).SetRemotePort(65001);
				}

				await this.Reset();

				// Success here raises only a progress message; UpdateFirmware raises the ending
				// event.
				this.OnProgressChanged(null, "Success!", this.Progress, this.Total);
				return true;
			}
			else
			{
				this.OnUpdateEnded(false, "Error encountered while finishing writing Flash memory.  You're device may have been left in a non-operational state..", this.Progress, this.Total);
				return false;
			}
		}

		#endregion

		public int Total { get; set; }
		public int Progress { get; set; }

		/// <summary>
		/// The Total set here holds only until UpdateFirmware resets it to the hex file's full
		/// application section count.
		/// </summary>
		public void SetHexFile(HexFile hexFile)
		{
			_hexFile = hexFile;
			this.Total = _hexFile.NumFullBootBSections + 2;
		}

		/// <summary>
		/// Entry point for a full update. A device already running its boot loader is used as is;
		/// otherwise SetUpdateApp switches it over first.
		/// </summary>
		public async Task UpdateFirmware()
		{
			this.Progress = 0;
			_ended = false;
			this.Total = _hexFile.NumFullAppSections;

			bool res;

			if (BootComm.IsBoot(_comm.Type))
			{
				_bootComm = _comm as BootComm;
				res = true;
			}
			else
			{
				res = await this.SetUpdateApp();
			}

			if (res)
			{
				int numTries = 0;
				bool? status = null;

				// UpdateApp runs up to four times, numTries 0 to 3, as long as it returns null.
				// The condition after it ends the run on an explicit false or once numTries is 3,
				// since && binds tighter than ||. Example: null, null, null, null gives four calls
				// and then the failure message.
				while (status == null && numTries <= 3)
				{
					if (numTries > 0)
					{
						this.Progress = 0;

						this.OnProgressChanged(null, "Restarting... Please Wait", this.Progress, this.Total);
					}

					status = await this.UpdateApp();

					await Task.Delay(3000);

					if (status != null && (bool)status)
					{
						this.OnUpdateEnded(true, string.Format("Firmware successfully updated to version {0}", _hexFile.AppVersion.Value),
							this.Progress, this.Total);
						break;
					}
					else if (status != null && (bool)!status || numTries == 3)
					{
						this.OnUpdateEnded(false, "There was a problem updating the firmware.\r\nThe device may be in an unusable state.\r\nPlease power cycle the device and then retry the update\r\n", this.Progress, this.Total);
						break;
					}

					await Task.Delay(3000);

					++numTries;

					// The boot stream is disposed before each retry; UpdateApp then reads the boot
					// version again on that link.
					_bootComm.Stream.Dispose();
				}
			}
		}
	}

	/// <summary>
	/// Success is null for progress messages and true or false only on an ending event; Progress
	/// and Total are the updater's values at the moment the event was raised.
	/// </summary>
	public class UpdaterEventArgs : EventArgs
	{
		public bool? Success { get; private set; }
		public string Message { get; private set; }
		public int Progress { get; private set; }
		public int Total { get; private set; }

		public UpdaterEventArgs(bool? success, string message, int progress, int total)
		{
			this.Success = success;
			this.Message = message;
			this.Progress = progress;
			this.Total = total;
		}
	}

	/// <summary>
	/// Selects which core's flash a packet targets; the M3 also receives the done and reset
	/// commands.
	/// </summary>
	public enum Core
	{
		M3 = 0,
		C28 = 1
	}

	/// <summary>
	/// Selects which hex file sector table WriteSectors reads and which core it writes to.
	/// </summary>
	public enum CodeSector
	{
		M3App,
		C28App,
		M3BootA,
		M3BootB
	}

	/// <summary>
	/// Values of the hex file's TargetCpu, passed with erase and checksum packets.
	/// </summary>
	public enum Cpu
	{
		F28M35H52C1 = 0x00,
		F28M36P63C2 = 0x01
	}
}
