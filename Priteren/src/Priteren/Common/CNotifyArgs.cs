/*
 * Wraps any argument list in an EventArgs so event handlers can read it back through Args.
 */
namespace Priteren.Common
{
   using System;

   public class CNotifyArgs : EventArgs
   {
      private object[] m_args;
      public object[] Args
      {
         get { return this.m_args; }
      }

      public CNotifyArgs(params object[] args)
      {
         this.m_args = args;
      }
   }
}
