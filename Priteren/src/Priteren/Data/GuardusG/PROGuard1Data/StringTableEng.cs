/*
 * Holds English name strings as compile-time constants in regions named after classes: table
 * names, item names, six singular and plural table-name pairs, and spaced labels.
 */
namespace Priteren.Data.GuardusG.PROGuard1Data
{
    #region English
    /// <summary>
    /// These values are const, so they are copied into each assembly that uses them at compile
    /// time. Changing one needs those assemblies rebuilt.
    /// </summary>
    public class StringTableEng
    {
        #region CClientParams
        public const string STR_EVENT_TABLE_NAME = "EventTable";
        public const string STR_HOLIDAY_TABLE_NAME = "Holiday";
        public const string STR_SERIAL_NUMBERS_TABLE_NAME = "IdentifierTable";
        public const string STR_SCHEDULE_TABLE_NAME = "Schedule";
        #endregion
        #region CDataItemParams
        public const string STR_CLEAR_NAME = "Clear";
        public const string STR_ENTER_NAME = "Enter";
        #endregion
        #region CFobParams
        public const string STR_GROUPS_TABLE = "GroupsTable";
        /// <summary>
        /// Has the same value, "Holiday", as STR_HOLIDAY_TABLE_NAME.
        /// </summary>
        public const string STR_HOLIDAY = "Holiday";
        public const string STR_PROFILE_NAME = "Profile";
        public const string STR_REPORT_READER = "ReportHeader";
        /// <summary>
        /// TABLE1 to TABLE6 each pair a plural name with its singular form. These have no spaces,
        /// unlike the labels in the CGuardusRow region.
        /// </summary>
        public const string STR_TABLE1_PLURAL = "MasterButtons";
        public const string STR_TABLE1_SINGULAR = "MasterButton";
        public const string STR_TABLE2_PLURAL = "Checkpoints";
        public const string STR_TABLE2_SINGULAR = "Checkpoint";
        public const string STR_TABLE3_PLURAL = "PatrolOfficers";
        public const string STR_TABLE3_SINGULAR = "PatrolOfficer";
        public const string STR_TABLE4_PLURAL = "Employees";
        public const string STR_TABLE4_SINGULAR = "Employee";
        public const string STR_TABLE5_PLURAL = "Events";
        public const string STR_TABLE5_SINGULAR = "Event";
        public const string STR_TABLE6_PLURAL = "AdditionalButtons";
        public const string STR_TABLE6_SINGULAR = "AdditionalButton";
        #endregion
        #region CGuardusRow
        /// <summary>
        /// Has the same value as STR_TABLE2_SINGULAR. The other labels here separate words with a
        /// space.
        /// </summary>
        public const string STR_CHECKPOINT_STRING = "Checkpoint";
        public const string STR_PATROL_OFFICER_STRING = "Patrol Officer";
        public const string STR_MASTER_BUTTON_STRING = "Master Button";
        public const string STR_EVENT_STRING = "Event";
        public const string STR_EMPLOYEE_STRING = "Employee";
        #endregion
    }
    #endregion
}
