/*
 * Holds eighteen text values as a data pack that can be read from or written to a stream and
 * covered by a checksum. The two protected overrides are hooks of CBaseDataPack: SerializeData
 * either reads or writes every field depending on isLoading, and CalculateDataCRC folds each field
 * into a running checksum. Both methods walk the fields in one fixed order, so the stream layout
 * and the checksum both depend on it. Adding, removing or reordering a field changes both and must
 * be done the same way in each method.
 */
using System.IO;

namespace Priteren.Data.GuardusG.PROGuard1Data
{
	public class CPROG1Profile : CBaseDataPack
	{
		#region Table Variable Definition

		/// <summary>
		/// Every field stays null until it is assigned through its property or filled by a load,
		/// and all eighteen take part in serialization and the checksum.
		/// </summary>
		protected string m_Name;
        protected string m_ReportHeader;
        protected string m_MasterButtons;
        protected string m_MasterButton;
        protected string m_Checkpoints;
        protected string m_Checkpoint;
        protected string m_PatrolOfficers;
        protected string m_PatrolOfficer;
        protected string m_Employees;
        protected string m_Employee;
        protected string m_Events;
        protected string m_Event;
        protected string m_AdditionalButtons;
        protected string m_AdditionalButton;
        protected string m_IncompletePatrol;
        protected string m_PatrolNotPerformed;
        protected string m_PatrolSuccess;
        protected string m_PatrolFailure;

        #endregion

        #region Public Property Definitions

        /// <summary>
        /// Each property passes straight through to its field with no checks, so a value set here
        /// is what the next save writes and the next checksum covers.
        /// </summary>
        public string Name { get { return m_Name; } set { m_Name = value; } }
        public string ReportHeader { get { return m_ReportHeader; } set { m_ReportHeader = value; } }
        public string MasterButtons { get { return m_MasterButtons; } set { m_MasterButtons = value; } }
        public string MasterButton { get { return m_MasterButton; } set { m_MasterButton = value; } }
        public string Checkpoints { get { return m_Checkpoints; } set { m_Checkpoints = value; } }
        public string Checkpoint { get { return m_Checkpoint; } set { m_Checkpoint = value; } }
        public string PatrolOfficers { get { return m_PatrolOfficers; } set { m_PatrolOfficers = value; } }
        public string PatrolOfficer { get { return m_PatrolOfficer; } set { m_PatrolOfficer = value; } }
        public string Employees { get { return m_Employees; } set { m_Employees = value; } }
        public string Employee { get { return m_Employee; } set { m_Employee = value; } }
        public string Events { get { return m_Events; } set { m_Events = value; } }
        public string Event { get { return m_Event; } set { m_Event = value; } }
        public string AdditionalButtons { get { return m_AdditionalButtons; } set { m_AdditionalButtons = value; } }
        public string AdditionalButton { get { return m_AdditionalButton; } set { m_AdditionalButton = value; } }
        public string IncompletePatrol { get { return m_IncompletePatrol; } set { m_IncompletePatrol = value; } }
        public string PatrolNotPerformed { get { return m_PatrolNotPerformed; } set { m_PatrolNotPerformed = value; } }
        public string PatrolSuccess { get { return m_PatrolSuccess; } set { m_PatrolSuccess = value; } }
        public string PatrolFailure { get { return m_PatrolFailure; } set { m_PatrolFailure = value; } }

        #endregion

        #region Constructors

        /// <summary>
        /// Passes the given structure id to the base class, so a caller can build this same field
        /// layout under another id.
        /// </summary>
        public CPROG1Profile(STRUCTS_ID id)
            : base(id)
        {
        }

        /// <summary>
        /// The parameterless constructor uses STRUCTS_ID.PROGuard1Profile as the id.
        /// </summary>
        public CPROG1Profile()
            : this(STRUCTS_ID.PROGuard1Profile)
        {
        }

        #endregion

        #region Serialize Methods

        /// <summary>
        /// When isLoading is true each call fills its field from dataStream, otherwise it writes
        /// the field to it. The method returns true only if all eighteen calls return true.
        /// </summary>
        protected override bool SerializeData(Stream dataStream, bool isLoading)
        {
            bool result = true;

            // The single & does not short-circuit, so every field is still read or written after
            // an earlier call returns false, and the whole field sequence is always walked. With
            // && the first false would skip the remaining fields and leave them untouched. For
            // example, if the third call returns false, calls four through eighteen still run and
            // result ends false.
            result = result &
                     CSerialize.Serialize(ref m_Name, dataStream, isLoading) &
                     CSerialize.Serialize(ref m_ReportHeader, dataStream, isLoading) &
                     CSerialize.Serialize(ref m_MasterButtons, dataStream, isLoading) &
                     CSerialize.Serialize(ref m_MasterButton, dataStream, isLoading) &
                     CSerialize.Serialize(ref m_Checkpoints, dataStream, isLoading) &
                     CSerialize.Serialize(ref m_Checkpoint, dataStream, isLoading) &
                     CSerialize.Serialize(ref m_PatrolOfficers, dataStream, isLoading) &
                     CSerialize.Serialize(ref m_PatrolOfficer, dataStream, isLoading) &
                     CSerialize.Serialize(ref m_Employees, dataStream, isLoading) &
                     CSerialize.Serialize(ref m_Employee, dataStream, isLoading) &
                     CSerialize.Serialize(ref m_Events, dataStream, isLoading) &
                     CSerialize.Serialize(ref m_Event, dataStream, isLoading) &
                     CSerialize.Serialize(ref m_AdditionalButtons, dataStream, isLoading) &
                     CSerialize.Serialize(ref m_AdditionalButton, dataStream, isLoading) &
                     CSerialize.Serialize(ref m_IncompletePatrol, dataStream, isLoading) &
                     CSerialize.Serialize(ref m_PatrolNotPerformed, dataStream, isLoading) &
                     CSerialize.Serialize(ref m_PatrolSuccess, dataStream, isLoading) &
                     CSerialize.Serialize(ref m_PatrolFailure, dataStream, isLoading);

            return result;
        }

        /// <summary>
        /// Starts from the checksum passed in as accumulated and returns it after folding in every
        /// field.
        /// </summary>
        protected override ushort CalculateDataCRC(ushort accumulated)
        {
            // Each step feeds the previous value into the next, so the result depends on field
            // order. Swapping two of these lines gives a different checksum for the same data,
            // which is why the order matches SerializeData.
            ushort crc = accumulated;
            crc = CBaseDataPack.CalculateCRC(m_Name, crc);
            crc = CBaseDataPack.CalculateCRC(m_ReportHeader, crc);
            crc = CBaseDataPack.CalculateCRC(m_MasterButtons, crc);
            crc = CBaseDataPack.CalculateCRC(m_MasterButton, crc);
            crc = CBaseDataPack.CalculateCRC(m_Checkpoints, crc);
            crc = CBaseDataPack.CalculateCRC(m_Checkpoint, crc);
            crc = CBaseDataPack.CalculateCRC(m_PatrolOfficers, crc);
            crc = CBaseDataPack.CalculateCRC(m_PatrolOfficer, crc);
            crc = CBaseDataPack.CalculateCRC(m_Employees, crc);
            crc = CBaseDataPack.CalculateCRC(m_Employee, crc);
            crc = CBaseDataPack.CalculateCRC(m_Events, crc);
            crc = CBaseDataPack.CalculateCRC(m_Event, crc);
            crc = CBaseDataPack.CalculateCRC(m_AdditionalButtons, crc);
            crc = CBaseDataPack.CalculateCRC(m_AdditionalButton, crc);
            crc = CBaseDataPack.CalculateCRC(m_IncompletePatrol, crc);
            crc = CBaseDataPack.CalculateCRC(m_PatrolNotPerformed, crc);
            crc = CBaseDataPack.CalculateCRC(m_PatrolSuccess, crc);
            crc = CBaseDataPack.CalculateCRC(m_PatrolFailure, crc);

            return crc;
        }

        #endregion
	}
}
