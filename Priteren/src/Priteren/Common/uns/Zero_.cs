/*
 * Holds one process-wide flag, true until code sets Value.
 */
namespace Priteren.Common.uns
{
    public static class Zero_
    {
        static bool m_value = true;

        public static bool Value
        {
            get { return m_value; }
            set { m_value = value; }
        }
    }
}
