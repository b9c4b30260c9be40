// Stand-in for the M8000 reader's COM object (outside code, not available here). It models a
// PC with no M8000 probe attached: every device call reports failure (0) and the read values
// stay empty, so M8000.Handler takes its own "not found" paths.
using System;
using System.Globalization;

namespace M8000
{
    public class M8000
    {
        public object Serial = "";
        public string CantRegistros = "0";
        public string Ano = "0", Mes = "0", Dia = "0", Hora = "0", Minuto = "0", Seg = "0";
        public string Msg2 = "";
        public string Modelo = "";
        public string Battery = "";
        public int NumPuerto;
        public string TSNDateTime = "";

        /// <summary>Hex text to the same number written in decimal digits.</summary>
        public string StrToHex(ref string text)
        {
            return ulong.Parse(text, NumberStyles.HexNumber).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>The probe counts seconds in unix time already; the value stays as given.</summary>
        public void ConvertStrSecToDateTime(ref decimal seconds) { }

        /// <summary>Searches the serial ports for a probe; with none attached, finds nothing.</summary>
        public int M8000_BuscarPuerto(ref int port, ref int qCom)
        {
            NumPuerto = 0;
            return 0;
        }

        public int M8000_LiberarPuerto() { return 0; }
        public int M8000_LeerBoton() { return 0; }
        public int M8000_SoloCantidadRegistros() { return 0; }
        public int M8000_DateTime() { return 0; }
        public int M8000_ProgramaFechaHora() { return 0; }
        public int M8000_CantidadRegistros() { return 0; }
        public int M8000_DescargaRegistros() { return 0; }
        public int M8000_BorrarRegistros() { return 0; }
    }
}
