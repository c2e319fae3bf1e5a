/*
 * Handles the configurator form's toolbar and its module tabs. It saves the current module's
 * settings and serial transmission settings to an XML file, sends them to the device, and reloads
 * the transmission settings from the header registers. It also enables or disables the read and
 * send buttons and chooses which module tab is visible. The save, send and tab-mapping code each
 * branch on the shared ModbusModule.modbusHeader.type, grouping the MMT and SDM variants of one
 * module onto the same handler. Sending and reloading both finish by calling PauseModule(false),
 * so the module resumes only after the registers or combos have been updated.
 */
using EVMEMEX.ModulyModbus.Konfigurator.Modules;
using EVMEMEX.ModulyModbus.Konfigurator.OKnieModulu;
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using static EVMEMEX.ModulyModbus.Konfigurator.Modules.ModbusModuleType;

namespace EVMEMEX.ModulyModbus.Konfigurator
{
	public partial class Konfigurator : Form
	{
		/// <summary>
		/// Saves nothing for an Unknown module, because there is no module-specific writer to call
		/// for it; the user gets an error box instead.
		/// </summary>
		private void SaveButton_Click(object sender, EventArgs e)
		{
			if (ModbusModule.modbusHeader.type == ModbusModuleType.Unknown)
			{
				MessageBox.Show(_("MSG_UNKNOWN_MODULE"), _("MSG_ERROR"), MessageBoxButtons.OK, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1);
				return;
			}

			Stream stream;
			SaveFileDialog saveFileDialog1 = new SaveFileDialog
			{
				Filter = "xml files (*.xml)|*.xml|All files (*.*)|*.*",
				FilterIndex = 1,
				RestoreDirectory = true
			};

			if (saveFileDialog1.ShowDialog() == DialogResult.OK)
			{
				if ((stream = saveFileDialog1.OpenFile()) != null)
				{
					XmlWriterSettings settings = new XmlWriterSettings();
					// Fragment conformance lets the module's own elements and the following
					// Transmission element sit side by side at top level without a single root
					// element.
					settings.ConformanceLevel = ConformanceLevel.Fragment;
					settings.NewLineOnAttributes = true;
					settings.Indent = true;
					// With CloseOutput false, closing the writer leaves the dialog's stream open,
					// which is why the stream is closed on its own after the writer.
					settings.CloseOutput = false;

					XmlWriter writer = XmlWriter.Create(stream, settings);

					// Each case writes the module's section first and the Transmission element
					// second; a type that matches no case writes no elements at all.
					switch (ModbusModule.modbusHeader.type)
					{
						case ModbusModuleType.MMT_16O:
						case ModbusModuleType.SDM_16O:
							MOD16DO.WriteConfiguration(writer);
							WriteTransmissionConfig(writer);
							break;

						case ModbusModuleType.MMT_6RO:
						case ModbusModuleType.SDM_6RO:
							MOD6RO.writeConfiguration(writer);
							WriteTransmissionConfig(writer);
							break;

						case ModbusModuleType.MMT_16RO:
						case ModbusModuleType.SDM_16RO:
							MOD16RO.writeConfiguration(writer);
							WriteTransmissionConfig(writer);
							break;

						case ModbusModuleType.MMT_8TR:
							MOD8TO.WriteConfiguration(writer);
							WriteTransmissionConfig(writer);
							break;

						case ModbusModuleType.MMT_4DO:
							MOD4DO.WriteConfiguration(writer);
							WriteTransmissionConfig(writer);
							break;

						case ModbusModuleType.MMT_1AO:
							MOD1AO.writeConfiguration(writer);
							WriteTransmissionConfig(writer);
							break;

						case ModbusModuleType.MMT_8AO:
						case ModbusModuleType.SDM_8AO:
							MOD8AO.writeConfiguration(writer);
							WriteTransmissionConfig(writer);
							break;

						case ModbusModuleType.MMT_16I:
						case ModbusModuleType.MMT_16IM:
						case ModbusModuleType.SDM_16I:
						case ModbusModuleType.SDM_16IM:
							MOD16DI.WriteConfiguration(writer);
							WriteTransmissionConfig(writer);
							break;

						case ModbusModuleType.MMT_4DI:
						case ModbusModuleType.MMT_4DIM:
							MOD4DI.WriteConfiguration(writer);
							WriteTransmissionConfig(writer);
							break;

						case ModbusModuleType.MMT_8I8RO:
							MOD8DI8RO.writeConfiguration(writer);
							WriteTransmissionConfig(writer);
							break;

						case ModbusModuleType.MMT_8I8O:
						case ModbusModuleType.MMT_8I8TR:
						case ModbusModuleType.SDM_8I8O:
						case ModbusModuleType.MMT_FBD_8I8O:
							MOD8DI8DO.WriteConfiguration(writer);
							WriteTransmissionConfig(writer);
							break;

						case ModbusModuleType.MMT_2I2O:
							MOD2I2O.WriteConfiguration(writer);
							WriteTransmissionConfig(writer);
							break;

						case ModbusModuleType.MMT_8AI:
						case ModbusModuleType.MMT_8AIL:
						case ModbusModuleType.SDM_8AI:
							MOD8AI2DO.WriteConfiguration(writer);
							WriteTransmissionConfig(writer);
							break;

						case ModbusModuleType.MMT_1AI:
							MOD1AI.WriteConfiguration(writer);
							WriteTransmissionConfig(writer);
							break;

						case ModbusModuleType.MMT_6TE:
						case ModbusModuleType.SDM_6TE:
							MOD6TI.writeConfiguration(writer);
							WriteTransmissionConfig(writer);
							break;

						case ModbusModuleType.MMT_1TE:
							MOD1TI1DO.WriteConfiguration(writer);
							WriteTransmissionConfig(writer);
							break;

						case ModbusModuleType.MMT_ETH:
							MODETH.WriteConfiguration(writer);
							WriteTransmissionConfig(writer);
							break;
					}
					// Flushing before Close pushes any buffered XML into the stream before that
					// stream is closed below.
					writer.Flush();
					writer.Close();

					stream.Close();
				}
			}
		}

		/// <summary>
		/// Keeps the pause flag and the toolbar in step. For example, with isPaused true, USB
		/// Connected and a known type, the connection icon shows offline while read and send are
		/// enabled with the reload and uparrow images. With isPaused false they are both disabled.
		/// </summary>
		private void PauseModule(bool isPaused)
		{
			ModbusModule.Paused = isPaused;

			// The online icon needs both conditions, so a paused module shows offline even while
			// the USB device is connected.
			if (!isPaused && USBStatusValue == USBStatusType.Connected)
			{
				connectionButton.BackgroundImage = Properties.Resources.online;

			}
			else
			{
				connectionButton.BackgroundImage = Properties.Resources.offline;
			}

			// With no known module type or no USB device there is nothing to read or send, so both
			// buttons stay disabled whatever isPaused is.
			if (ModbusModule.modbusHeader.type == ModbusModuleType.Unknown || USBStatusValue == USBStatusType.NotFound)
			{
				connectButton.Enabled = false;
				sendToDevice.Enabled = false;
				connectButton.BackgroundImage = Properties.Resources.downarrow_inactive;
				sendToDevice.BackgroundImage = Properties.Resources.uparrow_inactive;
			}
			else
			{
				connectButton.Enabled = isPaused;
				sendToDevice.Enabled = isPaused;
				connectButton.BackgroundImage = (isPaused ? Properties.Resources.reload : Properties.Resources.downarrow_inactive);
				sendToDevice.BackgroundImage = (isPaused ? Properties.Resources.uparrow : Properties.Resources.uparrow_inactive);
			}

			// The device combo can be changed only while no USB device is found, which is the only
			// state in which OfflineDeviceCombo_SelectedIndexChanged acts on a choice.
			currentDeviceCombo.Enabled = USBStatusValue == USBStatusType.NotFound;

		}
		/// <summary>
		/// Pushes the form's values to the device: first the module-specific controls, then the
		/// five transmission registers, then resumes the module.
		/// </summary>
		private void SendToDevice_Click(object sender, EventArgs e)
		{
			switch (ModbusModule.modbusHeader.type)
			{
				case ModbusModuleType.MMT_16O:
				case ModbusModuleType.SDM_16O:
					MOD16DO.WriteModuleControls();
					break;

				case ModbusModuleType.MMT_6RO:
				case ModbusModuleType.SDM_6RO:
					MOD6RO.writeModuleControls();
					break;

				case ModbusModuleType.MMT_16RO:
				case ModbusModuleType.SDM_16RO:
					MOD16RO.writeModuleControls();
					break;

				case ModbusModuleType.MMT_8TR:
					MOD8TO.WriteModuleControls();
					break;

				case ModbusModuleType.MMT_4DO:
					MOD4DO.WriteModuleControls();
					break;

				case ModbusModuleType.MMT_1AO:
					MOD1AO.writeModuleControls();
					break;

				case ModbusModuleType.MMT_8AO:
				case ModbusModuleType.SDM_8AO:
					MOD8AO.writeModuleControls();
					break;

				case ModbusModuleType.MMT_16I:
				case ModbusModuleType.MMT_16IM:
				case ModbusModuleType.SDM_16I:
				case ModbusModuleType.SDM_16IM:
					MOD16DI.WriteModuleControls();
					break;

				case ModbusModuleType.MMT_4DI:
				case ModbusModuleType.MMT_4DIM:
					MOD4DI.WriteModuleControls();
					break;

				case ModbusModuleType.MMT_8I8O:
				case ModbusModuleType.MMT_8I8TR:
				case ModbusModuleType.SDM_8I8O:
				case ModbusModuleType.MMT_FBD_8I8O:
					MOD8DI8DO.WriteModuleControls();
					break;

				case ModbusModuleType.MMT_8I8RO:
					MOD8DI8RO.writeModuleControls();
					break;

				case ModbusModuleType.MMT_2I2O:
					MOD2I2O.WriteModuleControls();
					break;

				case ModbusModuleType.MMT_8AI:
				case ModbusModuleType.MMT_8AIL:
				case ModbusModuleType.SDM_8AI:
					MOD8AI2DO.WriteModuleControls();
					break;

				case ModbusModuleType.MMT_1AI:
					MOD1AI.WriteModuleControls();
					break;

				case ModbusModuleType.MMT_6TE:
				case ModbusModuleType.SDM_6TE:
					MOD6TI.writeModuleControls();
					break;

				case ModbusModuleType.MMT_1TE:
					MOD1TI1DO.WriteModuleControls();
					break;

				case ModbusModuleType.MMT_ETH:
					MODETH.WriteModuleControls();
					break;

				// Unknown and any unlisted type return here before the transmission registers are
				// written and before PauseModule is called, so the module stays paused.
				default:
					MessageBox.Show(_("MSG_ON_SEND_ERROR"), _("MSG_ERROR"), MessageBoxButtons.OK, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1);
					return;
			}

			// Resuming with PauseModule(false) after the writes disables the read and send buttons
			// again.
			WriteTransmissionControls();
			PauseModule(false);
		}

		/// <summary>
		/// Refills the transmission combos from the header registers 2 to 6, then resumes the
		/// module.
		/// </summary>
		private void ConnectButton_Click(object sender, EventArgs e)
		{
			RestoreTransmissionControls();
			PauseModule(false);
		}

		/// <summary>
		/// Lets a module type be picked by hand when no USB device is present, so its tab can be
		/// edited and saved offline.
		/// </summary>
		private void OfflineDeviceCombo_SelectedIndexChanged(object sender, EventArgs e)
		{

			if (USBStatusValue != USBStatusType.NotFound) return;

			try
			{
				// Stays null for index 0 or any index above 17, and ShowModuleTab then shows every
				// page and selects Info.
				TabPage tp = null;
				// Determine the selected item.
				switch ((sender as ComboBox).SelectedIndex)
				{
					case 1: //MMT-8I8O
						ModbusModule.modbusHeader.type = ModbusModuleType.MMT_8I8O;
						tp = tabPageMOD8DI8DO;
						radioButton1.Enabled = true;
						break;
					case 2: //MMT-8I8RO
						ModbusModule.modbusHeader.type = ModbusModuleType.MMT_8I8RO;
						tp = tabPageMOD8DI8RO;
						radioButton1.Enabled = true;
						break;
					case 3: //MMT-16I
						ModbusModule.modbusHeader.type = ModbusModuleType.MMT_16I;
						tp = tabPageMOD16DI;
						radioButton1.Enabled = true;
						break;
					case 4: //MMT-16O
						ModbusModule.modbusHeader.type = ModbusModuleType.MMT_16O;
						tp = tabPageMOD16DO;
						radioButton1.Enabled = true;
						break;
					case 5: //MMT-6RO
						ModbusModule.modbusHeader.type = ModbusModuleType.MMT_6RO;
						tp = tabPageMOD6RO;
						radioButton1.Enabled = true;
						break;
					case 6: //MMT-16RO
						ModbusModule.modbusHeader.type = ModbusModuleType.MMT_16RO;
						tp = tabPageMOD16RO;
						radioButton1.Enabled = true;
						break;
					case 7: //MMT-6TE
						ModbusModule.modbusHeader.type = ModbusModuleType.MMT_6TE;
						tp = tabPageMOD6TI;
						radioButton1.Enabled = true;
						break;
					case 8: //MMT-8AI2DO
						ModbusModule.modbusHeader.type = ModbusModuleType.MMT_8AI;
						tp = tabPageMOD8AI2DO;
						radioButton1.Enabled = true;
						break;
					case 9: //MMT-8AO
						ModbusModule.modbusHeader.type = ModbusModuleType.MMT_8AO;
						tp = tabPageMOD8AO;
						radioButton1.Enabled = true;
						break;
					case 10: //MMT-8TR
						ModbusModule.modbusHeader.type = ModbusModuleType.MMT_8TR;
						tp = tabPageMOD8TO;
						radioButton1.Enabled = true;
						break;
					case 11: //MMT-4DI
						ModbusModule.modbusHeader.type = ModbusModuleType.MMT_4DI;
						tp = tabPageMOD4DI;
						radioButton1.Enabled = false;
						break;
					case 12: //MMT-4DO
						ModbusModule.modbusHeader.type = ModbusModuleType.MMT_4DO;
						tp = tabPageMOD4DO;
						radioButton1.Enabled = false;
						break;
					case 13: //MMT-2I2O
						ModbusModule.modbusHeader.type = ModbusModuleType.MMT_2I2O;
						tp = tabPageMOD2I2O;
						radioButton1.Enabled = false;
						break;
					case 14: //MMT-1TE
						ModbusModule.modbusHeader.type = ModbusModuleType.MMT_1TE;
						tp = tabPageMOD1TI1DO;
						radioButton1.Enabled = false;
						break;
					case 15: //MMT-1AI
						ModbusModule.modbusHeader.type = ModbusModuleType.MMT_1AI;
						tp = tabPageMOD1AI;
						radioButton1.Enabled = false;
						break;
					case 16: //MMT-1AO
						ModbusModule.modbusHeader.type = ModbusModuleType.MMT_1AO;
						tp = tabPageMOD1AO;
						radioButton1.Enabled = false;
						break;
					case 17: //MMT-ETH
						ModbusModule.modbusHeader.type = ModbusModuleType.MMT_ETH;
						tp = tabPageMODETH;
						radioButton1.Enabled = true;
						break;
					// Setting Unknown here also makes SaveButton_Click refuse to save and
					// PauseModule disable the read and send buttons.
					default:
						ModbusModule.modbusHeader.type = ModbusModuleType.Unknown;
						break;
				}

				// firstRecognition is set for every choice, including the default one.
				firstRecognition = true;

				ShowModuleTab(tp);

			}
			catch
			{
				// Any exception is swallowed, including the null reference that results when
				// sender is not a ComboBox.
				return;
			}

		}
		/// <summary>
		/// Shows only the page of a module, with Transmisja and Info; with none, every page and Info.
		/// </summary>
		private void ShowModuleTab(TabPage tp)
		{
			// Invoke runs the body on the thread that owns tabControl1, so this can be called from
			// another thread; on the UI thread it runs at once.
			tabControl1.Invoke(new Action(() =>
			{
				// These checks put back pages that an earlier call removed, at fixed indices 0 to
				// 16. Because they go in ascending order, pages 0 to n-1 are already present when
				// index n is used. Each page therefore lands in its original place, and the index
				// never exceeds the page count.
				if (!tabControl1.TabPages.Contains(tabPageMOD8DI8DO))
				{
					tabControl1.TabPages.Insert(0, tabPageMOD8DI8DO);
				}
				if (!tabControl1.TabPages.Contains(tabPageMOD8DI8RO))
				{
					tabControl1.TabPages.Insert(1, tabPageMOD8DI8RO);
				}
				if (!tabControl1.TabPages.Contains(tabPageMOD16DI))
				{
					tabControl1.TabPages.Insert(2, tabPageMOD16DI);
				}
				if (!tabControl1.TabPages.Contains(tabPageMOD16DO))
				{
					tabControl1.TabPages.Insert(3, tabPageMOD16DO);
				}
				if (!tabControl1.TabPages.Contains(tabPageMOD6RO))
				{
					tabControl1.TabPages.Insert(4, tabPageMOD6RO);
				}
				if (!tabControl1.TabPages.Contains(tabPageMOD16RO))
				{
					tabControl1.TabPages.Insert(5, tabPageMOD16RO);
				}
				if (!tabControl1.TabPages.Contains(tabPageMOD6TI))
				{
					tabControl1.TabPages.Insert(6, tabPageMOD6TI);
				}
				if (!tabControl1.TabPages.Contains(tabPageMOD8AI2DO))
				{
					tabControl1.TabPages.Insert(7, tabPageMOD8AI2DO);
				}
				if (!tabControl1.TabPages.Contains(tabPageMOD8AO))
				{
					tabControl1.TabPages.Insert(8, tabPageMOD8AO);
				}
				if (!tabControl1.TabPages.Contains(tabPageMOD8TO))
				{
					tabControl1.TabPages.Insert(9, tabPageMOD8TO);
				}
				if (!tabControl1.TabPages.Contains(tabPageMOD4DI))
				{
					tabControl1.TabPages.Insert(10, tabPageMOD4DI);
				}
				if (!tabControl1.TabPages.Contains(tabPageMOD4DO))
				{
					tabControl1.TabPages.Insert(11, tabPageMOD4DO);
				}
				if (!tabControl1.TabPages.Contains(tabPageMOD2I2O))
				{
					tabControl1.TabPages.Insert(12, tabPageMOD2I2O);
				}
				if (!tabControl1.TabPages.Contains(tabPageMOD1TI1DO))
				{
					tabControl1.TabPages.Insert(13, tabPageMOD1TI1DO);
				}
				if (!tabControl1.TabPages.Contains(tabPageMOD1AI))
				{
					tabControl1.TabPages.Insert(14, tabPageMOD1AI);
				}
				if (!tabControl1.TabPages.Contains(tabPageMOD1AO))
				{
					tabControl1.TabPages.Insert(15, tabPageMOD1AO);
				}
				if (!tabControl1.TabPages.Contains(tabPageMODETH))
				{
					tabControl1.TabPages.Insert(16, tabPageMODETH);
				}


				// With a module page given, only that page, Info and Transmisja remain; with none,
				// all pages stay and Info is selected.
				if (tp != null)
				{
					// A copy, because removing a page while its own collection is walked skips the next one.
					foreach (TabPage page in tabControl1.TabPages.Cast<TabPage>().ToArray())
					{
						if (page != tp && page != tabPageInfo && page != tabPageTransmisja)
							tabControl1.TabPages.Remove(page);
					}
				}
				else
				{
					tp = tabPageInfo;
				}
				// Under Mono a page put in where the selected one was stays hidden unless the selection changes.
				tabControl1.SelectedIndex = -1;
				// Whether or not a module page was given, the resulting page is selected.
				tabControl1.SelectedTab = tp;
			}));
		}

		/// <summary>
		/// Uses the same type grouping as the save and send switches. Unknown or any unlisted type
		/// maps to null, which ShowModuleTab takes to mean that every page is shown.
		/// </summary>
		private TabPage ModuleTab(ModbusModuleType type) => type switch
		{
			MMT_16O or SDM_16O => tabPageMOD16DO,
			MMT_6RO or SDM_6RO => tabPageMOD6RO,
			MMT_16RO or SDM_16RO => tabPageMOD16RO,
			MMT_8TR => tabPageMOD8TO,
			MMT_4DO => tabPageMOD4DO,
			MMT_1AO => tabPageMOD1AO,
			MMT_8AO or SDM_8AO => tabPageMOD8AO,
			MMT_16I or MMT_16IM or SDM_16I or SDM_16IM => tabPageMOD16DI,
			MMT_4DI or MMT_4DIM => tabPageMOD4DI,
			MMT_8I8RO => tabPageMOD8DI8RO,
			MMT_8I8O or MMT_8I8TR or SDM_8I8O or MMT_FBD_8I8O => tabPageMOD8DI8DO,
			MMT_2I2O => tabPageMOD2I2O,
			MMT_8AI or MMT_8AIL or SDM_8AI => tabPageMOD8AI2DO,
			MMT_1AI => tabPageMOD1AI,
			MMT_6TE or SDM_6TE => tabPageMOD6TI,
			MMT_1TE => tabPageMOD1TI1DO,
			MMT_ETH => tabPageMODETH,
			_ => null
		};

		private void WriteTransmissionConfig(XmlWriter writer)
		{
			// Saves the combos' visible text, while WriteTransmissionControls sends their indices
			// to the device.
			ModuleWindow.WriteElement(writer, "Transmission", "Baudrate", baudrateCmb.Text, "Parity", parityCmb.Text, "DataBits", dataBitsCmb.Text, "StopBits", stopBitsCmb.Text, "ModbusType", modbusTypeCmb.Text);
		}

		// Registers 2-6 hold the indices of the five transmission combos.
		private void WriteTransmissionControls()
		{
			// The five values go to consecutive registers starting at 2, matching the header slots
			// read back by RestoreTransmissionControls. A combo with no selection has index -1,
			// which the ushort cast turns into 65535.
			ModbusModule.WriteRegisters(2, (ushort)baudrateCmb.SelectedIndex, (ushort)parityCmb.SelectedIndex, (ushort)dataBitsCmb.SelectedIndex, (ushort)stopBitsCmb.SelectedIndex, (ushort)modbusTypeCmb.SelectedIndex);
		}

		private void RestoreTransmissionControls()
		{
			// Setting SelectedIndex to a register value that is past a combo's last item throws
			// ArgumentOutOfRangeException.
			ushort[] header = ModbusModule.modbusHeader.registers;
			baudrateCmb.SelectedIndex = header[2];
			parityCmb.SelectedIndex = header[3];
			dataBitsCmb.SelectedIndex = header[4];
			stopBitsCmb.SelectedIndex = header[5];
			modbusTypeCmb.SelectedIndex = header[6];
		}

		private void LinkLabel1_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
		{
			// Hands the Branding destination to Process.Start, which opens it as given.
			System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Branding.Link1Destination));
		}
		private void Konfigurator_Load(object sender, EventArgs e)
		{
			linkLabel1.Text = Branding.Link1Label;
			// The window icon is taken from the running executable, and both link labels get their
			// text from Branding.
			Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
			linkLabel2.Text = Branding.Link2Label;
		}
		private void linkLabel2_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
		{
			// Hands the second Branding destination to Process.Start in the same way as the first
			// link.
			System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Branding.Link2Destination));
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		/// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
		protected override void Dispose(bool disposing)
		{
			// components is only disposed on an explicit Dispose call, not on the finalizer path
			// where disposing is false.
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}
	}
}
