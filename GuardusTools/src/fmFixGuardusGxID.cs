using System;
using System.Windows.Forms;
using Priteren.Downloadi;
using Priteren.Protocol.Hardware.GuardusGx;

namespace GuardusTools
{
  public partial class fmFixGuardusGxID : System.Windows.Forms.Form
  {
    /// <summary>
    /// The USB-IR cable opened in the parameterless constructor, or the interface the launcher
    /// opened; closed in FormClosed. If the cable's Open fails the exception is shown and the
    /// form may still be displayed with this cable closed.
    /// </summary>
    IDownloadi m_downloadi;
    CGxFwMonProtocol m_monitor;

    public fmFixGuardusGxID()
    {
      InitializeComponent();
      try
      {
        m_downloadi = new CUSBCable();
        m_monitor = ((CUSBCable)m_downloadi).GuardusGxMonProtocol;


        if (!m_downloadi.Open())
        {
          this.Close();
          throw new Exception("Erro abrindo interface \"Cabo USB-IR\"");
        }
      }
      catch (Exception ex)
      {
        System.Windows.Forms.MessageBox.Show(ex.Message);


      }
    }

    /// <summary>
    /// Works through the interface that the launcher opened (none when it names none).
    /// </summary>
    public fmFixGuardusGxID(IDownloadi download)
    {
      InitializeComponent();
      m_downloadi = download;
      m_monitor = new CGxFwMonProtocol(download);
    }

    private void button1_Click(object sender, EventArgs e)
    {
      UInt32 cMonitorTimeout = 1000;
      try
      {



        // The handshake must succeed before the monitor protocol is used; both monitor modes are
        // requested in one call.
        if (!m_downloadi.TPHandshake((_HandshakeMode)(_HandshakeMode.MODE_GUARDUS_MON | _HandshakeMode.MODE_GUARDUS_GX), (Int32)cMonitorTimeout))
        {
          throw new Exception("Erro comunicando com o Guardus");
        }

        var p = m_monitor;

        if (!p.TPQuery((int)cMonitorTimeout))
        {
          throw new Exception("Erro comunicando com o Guardus");
        }

        var data = new byte[6];
        if (!p.TPRead(0x03000028, ref data, 0, 6, (Int32)cMonitorTimeout))
        {
          throw new Exception("Erro comunicando com o Guardus");
        }

        // Bytes 3 and 4 both zero means the identifier was already rewritten, so a second run
        // stops here without writing.
        if (data[3] == 0 && data[4] == 0)
        {
          throw new Exception("O identificador do Guardus já foi corrigido");
        }
        // Only the single known wrong value 0x17, 0xC0 is replaced; any other content is left
        // untouched.
        if (data[3] != 0x17 || data[4] != 0xc0)
        {
          throw new Exception("Não foi possível corrigir o identificador do Guardus");
        }

        data[3] = 0;
        data[4] = 0;
        // The last byte holds the inverted CRC-8 of the first five bytes, so it must be recomputed
        // after bytes 3 and 4 change or the block will not match.
        data[5] = (byte)~(CRC.CCRC8.Calc(0, data, (UInt32)(data.Length - 1)));

        if (!p.TPWrite(0x03000028, data, 0, 6, (Int32)cMonitorTimeout))
        {
          throw new Exception("Erro comunicando com o Guardus");
        }
        // The reset follows the write; its result is not checked, so a failed reset still reports
        // success.
        p.TPReset((Int32)cMonitorTimeout);

        System.Windows.Forms.MessageBox.Show(this, "Identificador corrigido com sucesso");
      }
      catch (Exception ex)
      {
        System.Windows.Forms.MessageBox.Show(this, ex.Message);
      }
    }

    private void fmFixGuardusGxID_FormClosed(object sender, FormClosedEventArgs e)
    {
      if (m_downloadi != null)
        m_downloadi.Close();
    }




  }
}
