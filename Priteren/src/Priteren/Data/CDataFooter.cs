/*
 * Converts a download footer between XML bytes and typed properties, and recovers it from a raw
 * data buffer. The typed properties are views over the inherited DownloadInfo sections. Their
 * getters parse hex text and fall back to a default when that fails. Their setters create any
 * missing section and write hex text. Byte conversion and AddToBuffer share one serializer under a
 * lock, while GetFromBuffer tries LoadFrom's XML search first and otherwise scans for a binary
 * footer, filling the same properties field by field.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml.Serialization;
using Priteren.Data.Xml;
using Priteren.Common;
using Priteren.Common.Constants;
using Priteren.Common.Structs;

namespace Priteren.Data
{
	public class CDataFooter : DownloadInfo, IDataBufferItem, IComparable
	{
		#region Operadores de cast explícito para serialização/desserialização

		/// <summary>
		/// Converte o footer para um array de bytes 
		/// </summary>
		/// <param name="dataFooter">Objeto footer</param>
		/// <returns>Array de bytes</returns>
		public static explicit operator byte[](CDataFooter dataFooter)
		{
			// Null stands for any serialization failure, so callers get no exception from this
			// conversion.
			byte[] dataBytes;

			try
			{
				XmlSerializerNamespaces nameSpace = new XmlSerializerNamespaces();
				MemoryStream dataStream = new MemoryStream();
				// Mapping an empty prefix to the empty namespace keeps XmlSerializer from writing
				// the xsi and xsd namespace declarations on the root element.
				nameSpace.Add(String.Empty, String.Empty);

				// The static serializer is shared by every instance, so calls are serialized on
				// s_serializing.
				lock(s_serializing)
					s_xmlSerializer.Serialize(dataStream, dataFooter, nameSpace);

				dataStream.Flush();
				// GetBuffer returns the whole internal array, which can be longer than the written
				// XML, so only Position bytes are copied.
				dataBytes = new byte[dataStream.Position];

				Array.Copy(dataStream.GetBuffer(), 0, dataBytes, 0, dataBytes.Length);
			}
			catch
			{
				dataBytes = null;
			}

			return dataBytes;
		}

		/// <summary>
		/// Converte um objeto stream em um footer 
		/// </summary>
		/// <param name="stream">Stream a ser convertido</param>
		/// <returns>Objeto footer</returns>
		public static implicit operator CDataFooter(Stream stream)
		{
			// Loads the XML found after the stream's current position; a thrown exception yields
			// null instead of an object.
			CDataFooter dataFooter = new CDataFooter();

			try
			{
				dataFooter.LoadFrom(stream);
			}
			catch
			{
				dataFooter = null;
			}

			return dataFooter;
		}
		#endregion

		#region Propriedades

				/// <summary>
		/// Obtém ou seta o timestamp unix da data e hora da descarga
		/// </summary>
		[XmlIgnore]
		public uint UnixTime
		{
			get 
			{
				try
				{
					// Parses the stored hex text back, e.g. "5F5E1000" gives 1600000000; a missing
					// Download or Interface section, or text that is not hex, gives 0.
					return UInt32.Parse(Download.Interface.DateTime, NumberStyles.HexNumber);
				}
				catch
				{
					return 0;
				}
			}
			set 
			{
				if(Download == null)
					Download = new DownloadInfoDownload();

				if (Download.Interface == null)
					Download.Interface = new DownloadInfoDownloadInterface();

				// Stored as text through CConvetToHexString, which the getter's hex parse reads
				// back.
				Download.Interface.DateTime = String.Format(new CConvetToHexString(), "{0:8}", value);
			}
		}

		/// <summary>
		/// Obtém ou seta a data e hora da descarga
		/// </summary>
		[XmlIgnore]
		public DateTime DateTime
		{
			get { return CDateTime.UnixTimeToDateTime(UnixTime); }
			set { UnixTime = CDateTime.DateTimeToUnixTime(value); }
		}

		/// <summary>
		/// Obtém ou seta a tipo do dispositivo usado na descarga
		/// </summary>
		[XmlIgnore]
		public uint InterfaceType
		{
			get 
			{
				try
				{
					return UInt32.Parse(Download.Interface.Code, NumberStyles.HexNumber);
				}
				catch
				{
					// Failure yields 0xFFFFFFFF rather than 0, so the range check in
					// GetFromBuffer, which reads the value back through this getter, rejects it.
					return 0xFFFFFFFF;
				}
			}
			set 
			{
				if(Download == null)
					Download = new DownloadInfoDownload();

				if (Download.Interface == null)
					Download.Interface = new DownloadInfoDownloadInterface();

				Download.Interface.Code = String.Format(new CConvetToHexString(), "{0:2}", value);
			}
		}

		[XmlIgnore]
		public _GuardusId GuardusId
		{
			get
			{
				// Starts from a default id. Each field that is absent or not valid hex keeps zero
				// or Unknown. An exception such as a missing Probe is swallowed, and the fields
				// filled so far are returned.
				_GuardusId guardusId = new _GuardusId();

				try
				{
					Byte num8;
					UInt16 num16;

					if(Probe.GuardusId.Model != null && Byte.TryParse(Probe.GuardusId.Model, NumberStyles.HexNumber, null, out num8))
						guardusId.Model = (_GuardusType)num8;
					else
						guardusId.Model = _GuardusType.Unknown;

					if(Probe.GuardusId.HardwareVersion != null && Byte.TryParse(Probe.GuardusId.HardwareVersion, NumberStyles.HexNumber, null, out num8))
						guardusId.HardwareVersion = num8; 
					else
						guardusId.HardwareVersion = 0;

					guardusId.MonitorFirmwareVersion = (_Version)Probe.GuardusId.FirmwareMonitorVersion;
					guardusId.ApplicationFirmwareVersion = (_Version)Probe.GuardusId.FirmwareApplicationVersion;
	
					if(Probe.GuardusId.Region != null && UInt16.TryParse(Probe.GuardusId.Region, NumberStyles.HexNumber, null, out num16))
						guardusId.RegionCode = num16;
					else
						guardusId.RegionCode = 0;
					
					guardusId.SerialNumber = (_IdentifierCode)Probe.GuardusId.SerialNumber;

				}
				catch
				{
				}

				return guardusId;
			}
			set
			{
				if(Probe == null)
					Probe = new DownloadInfoProbe();

				if(Probe.GuardusId == null)
					Probe.GuardusId = new DownloadInfoProbeGuardusId();

                var convHex = new CConvetToHexString();

				// Creates Probe and GuardusId first if they are missing, then writes every field
				// as text so the getter can parse it back.
				Probe.GuardusId.Model = String.Format(convHex, "{0:4}", (UInt16)value.Model);
				Probe.GuardusId.HardwareVersion = String.Format(convHex, "{0:2}", value.HardwareVersion);
				Probe.GuardusId.FirmwareMonitorVersion = value.MonitorFirmwareVersion.ToString();
				Probe.GuardusId.FirmwareApplicationVersion = value.ApplicationFirmwareVersion.ToString();
				Probe.GuardusId.Region = String.Format(convHex, "{0:4}", value.RegionCode);
				Probe.GuardusId.SerialNumber = value.SerialNumber.ToString();

			}
		}

		[XmlIgnore]
		public CBatteryInfo BatteryInfo
		{
			get
			{
				// Unlike GuardusId, any exception here, such as a missing Probe or Battery
				// section, returns null instead of a default object.
				CBatteryInfo batteryInfo = new CBatteryInfo();

				try 
				{
					UInt16 num16;

					if(Probe.Battery.Value != null && UInt16.TryParse(Probe.Battery.Value, NumberStyles.HexNumber, null, out num16))
						batteryInfo.Value = num16;
					else
						batteryInfo.Value = 0;
				}
				catch
				{
					batteryInfo = null;
				}

				return batteryInfo;
			}
			set
			{
				// Null removes the Battery section rather than writing a value.
				if(value == null)
				{
					if(Probe != null)
						Probe.Battery = null;
				}
				else
				{
					if(Probe == null)
						Probe = new DownloadInfoProbe();

					if(Probe.Battery == null)
						Probe.Battery = new DownloadInfoProbeBattery();

					Probe.Battery.Value = String.Format(new CConvetToHexString(), "{0:2}", (int)value.Value);
				}
			}
		}

		/// <summary>
		/// Obtém ou seta o código da empresa
		/// </summary>
		[XmlIgnore]
		public UInt32 EnterpriseCode
		{
			get 
			{
				try
				{
					return UInt32.Parse(Enterprise.Code, NumberStyles.HexNumber);
				}
				catch
				{
					return 0;
				}
			}
			set 
			{
				if(Enterprise == null)
					Enterprise = new DownloadInfoEnterprise();

				Enterprise.Code = String.Format(new CConvetToHexString(), "{0:4}", value);
			}
		}

		/// <summary>
		/// Obtém ou seta a descrição da interface usada na descarga
		/// </summary>
		[XmlIgnore]
		public string InterfaceString
		{
			get 
			{
				try
				{
					return Download.Interface.Descrition;
				}
				catch
				{
					return null;
				}
			}
			set 
			{
				if(Download == null)
					Download = new DownloadInfoDownload();

				if (Download.Interface == null)
					Download.Interface = new DownloadInfoDownloadInterface();

				Download.Interface.Descrition = value;
			}
		}

		#endregion

		#region Métodos de IDataBufferItem

		public void AddToBuffer(IDataBuffer dataBuffer)
		{
			// Serializes this footer to XML through the explicit byte conversion and appends all
			// of its bytes.
			Byte[] footerBytes = (Byte[])this;

			dataBuffer.AddData(footerBytes, 0, footerBytes.Length);
		}

		int IComparable.CompareTo(Object obj)
		{
			return(GetHashCode().CompareTo(obj.GetHashCode()));
		}
        
		public void GetFromBuffer(IDataBuffer dataBuffer)
		{
			UInt32 currentPosition = dataBuffer.Position;

			try
			{
				// The XML form is tried first; a false result is turned into an exception so both
				// kinds of failure reach the binary scan below.
				if(!LoadFrom(dataBuffer.DataStream))
					throw new Exception("New data footer not found.");

			}
			catch
			{
				// The binary scan starts at the fixed offset 0x7FF8 and moves forward one byte per
				// failed attempt.
				currentPosition = 0x7FF8; //32760;
				bool found = false;

				while(!found)
				{
					try
					{
						// Each attempt reads this layout from the candidate offset: DWORD time,
						// DWORD interface type, GuardusId, battery word, three more words, DWORD
						// enterprise code, then the interface string; any out-of-range field
						// throws and moves on to the next offset.
						dataBuffer.Position = currentPosition;

						// Values go through the property setters and are checked by reading them
						// back, so a failed attempt leaves the properties set so far until the
						// next attempt overwrites them.
						UnixTime = dataBuffer.GetNextDWord();

                        if (UnixTime >= 0x80000000)
							throw new Exception("Erro lendo data e hora da descarga");

						InterfaceType = dataBuffer.GetNextDWord();

						
						if (InterfaceType >= 0xFFFF)
							throw new Exception("Erro lendo tipo de interface de download");

						_GuardusId gId = new _GuardusId();
						gId.GetFromBuffer(dataBuffer);
						
						if(gId.SerialNumber.IsEmpty())
							throw new Exception("Erro lendo serial number");

						_IdentifierCode serialNumber = gId.SerialNumber;
						// The CRC is recomputed from the serial number just read and stored in
						// place of the CRC that was read.
						serialNumber.CRC = serialNumber.ProcessCRC();
						gId.SerialNumber = serialNumber;

						GuardusId = gId;

						UInt16 num16 = dataBuffer.GetNextWord();

						// These three words are read only to advance the buffer past them.
						dataBuffer.GetNextWord(); 

						dataBuffer.GetNextWord();
						dataBuffer.GetNextWord();

						CBatteryInfo batteryInfo = new CBatteryInfo();

						// SetValue receives the raw battery word together with the GuardusId read
						// above.
						batteryInfo.SetValue(num16, gId);

						BatteryInfo = batteryInfo;

						EnterpriseCode = dataBuffer.GetNextDWord();

						if (EnterpriseCode > 0xFFFF)
							throw new Exception("EnterpriseCode inválido");

						InterfaceString = dataBuffer.GetNextString();

						found = true;
					}
					catch (Exception exx)
					{
						currentPosition += 1;

						// The scan gives up with an exception once fewer than 32 bytes would
						// remain. For example, with a 32800-byte stream, offsets 32760 to 32768
						// are tried, nine attempts in all.
						if ((currentPosition + 32) > dataBuffer.DataStream.Length)
							throw new Exception("Erro lendo dados de informação da descarga", exx);
					}
				}
			}
		}

		#endregion

		#region Metodos

		public bool LoadFrom(Stream stream)
		{
			try
			{
                // The start offset is kept because idx below is relative to it.
                long xmlPosition = stream.Position;

				byte[] buffer = new byte[stream.Length - stream.Position];

				stream.Read(buffer, 0, buffer.Length);

				// The rest of the stream is read as ASCII to find the XML declaration, which may
				// come after other bytes. For example, at position 100 with the declaration 10
				// bytes in, the stream is moved to 110.
				int idx = Encoding.ASCII.GetString(buffer).IndexOf("<?xml version");

				stream.Position = xmlPosition + idx;

                // A DownloadInfo serializer with its default root matches the root name that
                // s_xmlRoot gives the static serializer's output.
                XmlSerializer xmlSerializer = new XmlSerializer(typeof(DownloadInfo));

                DownloadInfo dataFooter = (DownloadInfo)xmlSerializer.Deserialize(stream);

				// Only these four sections are copied into this object; any exception while
				// reading or deserializing returns false before they are touched.
				Download = dataFooter.Download;
				Enterprise = dataFooter.Enterprise;
				File = dataFooter.File;
				Probe = dataFooter.Probe;
			}
			catch
			{
				return false;
			}

			return true;
		}
		#endregion

		#region Serialização
		/// <summary>
		/// Lock object guarding s_xmlSerializer in the byte conversion.
		/// </summary>
		static Object s_serializing = new Object();
		/// <summary>
		/// Names the root after DownloadInfo, so this subclass serializes under the base type's
		/// root and LoadFrom can read it back.
		/// </summary>
		static XmlRootAttribute s_xmlRoot = new XmlRootAttribute(typeof(DownloadInfo).Name);
		static XmlSerializer s_xmlSerializer = new XmlSerializer(typeof(CDataFooter), s_xmlRoot);
		#endregion

	}
}
