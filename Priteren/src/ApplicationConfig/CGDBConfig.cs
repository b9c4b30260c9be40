/*
 * Holds, as compile-time constants, the same database connection values that LoadDefault assigns
 * to the GDB section.
 */
namespace ApplicationConfig
{
    class CGDBConfig
    {
        public const string Host = "127.0.0.1";
        public const int Port = 3306;
        public const string Alias = "Gol";
        public const string User = "root";
        public const string Password = "<db-password>";
        public const string Driver = "{MySQL ODBC 5.1 Driver}";
        public const bool Active = true;
    }
}
