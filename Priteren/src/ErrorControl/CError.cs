using System;
using System.Reflection;
using Resource;

namespace ErrorControl
{
    /// <summary>
    /// Error codes queued in CErrorList; NoError is 0 and any other value is a failure. The text of
    /// a code is the resource string named like its constant.
    /// </summary>
    public class CError
    {
        public const int NoError = 0;
        public const int GenericError = 1;
        public const int CannotConnectToDataBase = 2;
        public const int SqlExecute = 3;
        public const int SqlInsert = 4;
        public const int SqlDelete = 5;
        public const int SqlUpdate = 6;
        public const int RecordProtected = 7;
        public const int ApplicationRegister = 8;
        public const int FileRegisterXmlNotFound = 9;
        public const int InvalidRegister = 10;

        private static CResource Resources = new CResource(typeof(CError));

        public static string GetMessage(int Code)
        {
            foreach (FieldInfo Field in typeof(CError).GetFields(BindingFlags.Public | BindingFlags.Static))
            {
                if (Field.IsLiteral && (int)Field.GetValue(null) == Code)
                    return Resources.GetString(Field.Name);
            }
            return Resources.GetString("GenericError");
        }
    }
}
