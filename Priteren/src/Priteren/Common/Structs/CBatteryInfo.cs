using System;
using Priteren.Common;

namespace Priteren.Common.Structs
{
    /// <summary>
    /// Battery charge of a reader, as a percentage.
    /// </summary>
    [Serializable]
    public class CBatteryInfo : IDataBufferItem
    {
        /// <summary>
        /// Bounds of the charge byte the readers report (see CUtil.OldBatteryToNewBattery): 80 is
        /// the weakest reading, 152 the strongest.
        /// </summary>
        private const int _CHARGE_MIN = 80;
        private const int _CHARGE_MAX = 152;

        private ushort m_value;

        /// <summary>
        /// Charge in percent (0..100).
        /// </summary>
        public ushort Value
        {
            get { return m_value; }
            set { m_value = value; }
        }

        /// <summary>
        /// From a charge reading of a reader. A reading above one byte is on the old scale and is
        /// converted first.
        /// </summary>
        public void SetValue(ushort charge, _GuardusId id)
        {
            int value = (charge > 0xFF) ? CUtil.OldBatteryToNewBattery(charge) : charge;
            SetValue(_CHARGE_MIN, value, _CHARGE_MAX);
        }

        /// <summary>
        /// Position of value between min and max, in percent, clamped to 0..100.
        /// </summary>
        public void SetValue(int minValue, int value, int maxValue)
        {
            int percent = (maxValue > minValue) ? (value - minValue) * 100 / (maxValue - minValue) : 0;
            m_value = (ushort)Math.Max(0, Math.Min(100, percent));
        }

        public override string ToString()
        {
            return string.Format("Battery: {0}%", m_value);
        }

        public int CompareTo(object value)
        {
            return (value is CBatteryInfo && ((CBatteryInfo)value).m_value == m_value) ? 0 : -1;
        }

        #region IDataBufferItem Members
        public void AddToBuffer(IDataBuffer dataBuffer)
        {
            dataBuffer.AddData(m_value);
        }

        public void GetFromBuffer(IDataBuffer dataBuffer)
        {
            m_value = dataBuffer.GetNextWord();
        }
        #endregion
    }
}
