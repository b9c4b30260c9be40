/*
 * Holds one note of a tune for TPSignaling: frequency, duration and silence as UInt16 values. The
 * setters clamp these values, but the constructor stores its arguments as given.
 */
using Priteren.Communication;
using Priteren.Common;
using System;

namespace Priteren.Protocol.Hardware.GuardusGx
{
   public struct _GX_2007_NOTES
   {
      private UInt16 frequency;
      private UInt16 duration;
      private UInt16 silence;

      /// <summary>
      /// Frequency is kept within 400 to 4000, so 300 becomes 400 and 5000 becomes 4000; Duration
      /// is kept within 10 to 500, and Silence at most 500.
      /// </summary>
      public UInt16 Frequency { get { return frequency; } set { frequency = ((value >= (UInt16)400) ? (value > (UInt16)4000 ? (UInt16)4000 : value) : (UInt16)400); } }
      public UInt16 Duration { get { return duration; } set { duration = ((value >= (UInt16)10) ? (value > (UInt16)500 ? (UInt16)500 : value) : (UInt16)10); } }
      public UInt16 Silence { get { return silence; } set { silence = ((value >= (UInt16)0) ? (value > (UInt16)500 ? (UInt16)500 : value) : (UInt16)0); } }

      public _GX_2007_NOTES(UInt16 frequency, UInt16 duration, UInt16 silence)
      {
         this.frequency = frequency;
         this.duration = duration;
         this.silence = silence;
      }
   }
}
