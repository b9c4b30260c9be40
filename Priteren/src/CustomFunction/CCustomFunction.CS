namespace CustomFunction
{
    using Microsoft.Win32;
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Diagnostics;
    using System.IO;
    using System.Security.AccessControl;
    using System.Security.Principal;
    using System.Text;
    using System.Windows.Forms;

    public class CCustomFunction
    {
        protected static Resource.CResource Resources;
        public static string StructApplication;

        static CCustomFunction()
        {
            Resources = new Resource.CResource(typeof(CCustomFunction));
        }

        public static string DWordToStringIP(uint IP)
        {
            //<--- Converte um endenreço de IP no formato uint para string
            return string.Format("{0}.{1}.{2}.{3}", new object[] { (IP >> 0x18) & 0xff, (IP >> 0x10) & 0xff, (IP >> 8) & 0xff, IP & 0xff });
        }

        public static string DWordToStringVersion(uint Version)
        {
            //<--- Converte uma versão no formato uint para string
            return string.Format("{0}.{1}.{2}.{3}", new object[] { (Version >> 0x18) & 0xff, (Version >> 0x10) & 0xff, (Version >> 8) & 0xff, Version & 0xff });
        }

		public static string ConvertZeroToNull(int Value)
		{
            //<--- Retorna null caso o Value seja 0
            string retorno = "null";
			try
			{
                if (Value != 0)
                    retorno = Value.ToString();
			}
			catch {}

            return retorno;
		}

        public static string DateTimeUnixToString(long DateTimeUnix)
        {
            //<--- Converte um DateTimeUnix para um datetime
            //Retorna em formato string
            DateTime dtTemp;

            try
            {
                //<--- Converte a data para Data/Hora
                dtTemp = new DateTime(1970,1,1,0,0,0,0);
                dtTemp = dtTemp.AddSeconds(DateTimeUnix);
            }
            catch
            {
                dtTemp = DateTime.MinValue;
            }

            return dtTemp.ToShortDateString() + " " + dtTemp.ToShortTimeString();
        }

        public static string Space(int Len)
        {
            //<--- Cria uma string de brancos com o comprimento passado
            string space = "";

            while (Len-- > 0)
                space += " ";

            return space;
        }

        public static string FillWith(string Character, int Len)
        {
            //<--- Cria uma string com o comprimento de Len, preenchendo a string com o Character passado
            StringBuilder result = new StringBuilder();
            
            try
            {
                while (Len-- > 0)
                    result.Append(Character);
            }
                
            catch { }

            return result.ToString();
        }

        public static string ConcatAndFillWithChar(string Text, string Character, int Len)
        {
            //<--- Acrescenta o Charecter a direita da string, completando até a string ter o comprimento de Len
            string returnValue = "";

            try
            {
                if (Text.Length >= Len)
                    returnValue = Text.Substring(0, Len);
                else
                    returnValue = Text + FillWith(Character, Len - Text.Length);
            }

            catch { }

            return returnValue;
        }

        public static string ConcatAndFillWithLeftChar(string Text, string Character, int Len)
        {
            //<--- Acrescenta o Charecter a esquerda da string, completando até a string ter o comprimento de Len
            string returnValue = "";

            try
            {
                if (Text.Length >= Len)
                    returnValue = Text.Substring(0, Len);
                else
                    returnValue = FillWith(Character, Len - Text.Length) + Text;
            }

            catch { }

            return returnValue;
        }

        public static string TruncAndFillWithSpace(string Text, int Len)
        {
            //<--- Acrescenta espaços brancos a direita da string até a string ter o comprimento (Len) passado
            string space = "";

            try
            {
                if (Text.Length >= Len)
                    space = Text.Substring(0,Len);
                else
                    space = Text + Space(Len-Text.Length);
            }

            catch {}

            return space;
        }
        
        public static string TruncAndFillWithSpaceLeft(string Text, int Len)
        {
            //<--- Acrescenta espaços brancos a esquerda da string até a string ter o comprimento (Len) passado
            string space = "";

            try
            {
                if (Text.Length >= Len)
                {
                    space = Text.Substring(0, Len);
                }
                else
                {
                    space = Space(Len - Text.Length) + Text;
                }
            }

            catch {}

            return space;
        }

        public static DateTime DateTimeUnixToDateTime(long DateTimeUnix)
        {
            //<--- Converte o datetimeunix em datetime
            return new DateTime(1970,1,1,0,0,0,0).AddSeconds(DateTimeUnix);
        }

        public static DateTime DateTimeSqlToDateTime(object DateTimeToConvert)
        {
            //<--- Converte o valor do banco para datetime
            DateTime returnValue = DateTime.MinValue;

            try
            {
                if (DateTimeToConvert is DBNull)
                    returnValue = DateTime.MinValue;
                else
                    returnValue = Convert.ToDateTime(DateTimeToConvert);
            }

            catch { }

            return returnValue;
        }

        public static uint DateTimeSqlToDateTimeUnix(object DateTimeToConvert)
        {
            //<--- Converte o datetime para datetimeunix (uint)
            DateTime returnValue = DateTime.MinValue;

            try
            {
                if (DateTimeToConvert is DBNull)
                    returnValue = DateTime.MinValue;
                else
                    returnValue = Convert.ToDateTime(DateTimeToConvert);
            }

            catch { }

            return DateTimeToUnix(returnValue);
        }

        public static string DateTimeToSqlString(DateTime DateTimeToConvert)
        {
            //<--- Converte o datetime para string formato para tabelas MySql
            string returnValue = "";

            try
            {
                if (DateTimeToConvert <= DateTime.MinValue)
                    returnValue = "0000-00-00 00:00:00";
                else
                    returnValue = DateTimeToConvert.ToString("yyyy/MM/dd HH:mm:ss");
            }

            catch { }

            return returnValue;
        }

        public static string DateTimeToDateSqlString(DateTime DateTimeToConvert)
        {
            //<--- Converte o datetime para string formato para tabelas MySql
            string returnValue = "";

            try
            {
                if (DateTimeToConvert <= DateTime.MinValue)
                    returnValue = "0000-00-00";
                else
                    returnValue = DateTimeToConvert.ToString("yyyy/MM/dd");
            }

            catch { }

            return returnValue;
        }

        public static string DateTimeToSqlStringFind(DateTime DateTimeToConvert)
        {
            //<--- Converte o datetime para string formato para busca nas tabelas MySql
            string returnValue = "";

            try
            {
                if (DateTimeToConvert <= DateTime.MinValue)
                    returnValue = "0000-00-00 00:00:00";
                else
                    returnValue = DateTimeToConvert.ToString("yyyy-MM-dd HH:mm");
            }

            catch { }

            return returnValue;
        }

        public static DateTime TimeSpanToDateTimeUnix(TimeSpan Time)
        {
            DateTime dtReferencia, dtResult;

            try
            {
                dtReferencia = Convert.ToDateTime("1970/01/01 00:00:00");
                dtResult = dtReferencia.AddSeconds(Time.TotalSeconds);
            }
            catch
            {
                dtResult = DateTime.MinValue;
            }

            return dtResult;
        }

        public static TimeSpan DateTimeToTimeSpan(DateTime DateTimeToConvert)
        {
            //<--- Converte o datetime em timespan
            try
            {
                return TimeSpan.FromSeconds((DateTimeToConvert.Hour * 3600) +
                                           (DateTimeToConvert.Minute * 60));
            }
            catch
            {
                return TimeSpan.Zero;
            }
        }

        public static string BoolToString(bool Boolean, ref string Character)
		{
            //<--- Converte o valor Boolean para string, retorna o valor "1" caso Boolean seja true
            //Character recebe o texto com o valor
			if (Boolean)
				Character = "1";
			else
				Character = "0";

			return Character;
		}

        public static int DoubleToInt(double Value)
        {
            //<--- Converte o double para int
            double decimals = Value - (int) Value;
            
            return (int)(Value - decimals);
        }

        public static string BoolToString(bool Boolean)
        {
            //<--- Converte um valor booleano para string. Caso seja true retorna 1.
            string retorno = "0";
            
            if (Boolean)
                retorno = "1";

            return retorno;
        }

        public static bool StringToBool(string Boolean)
        {
            //<--- Converte um valor string para valor booleano. Caso seja "1", "S" retorna true.
            return (Boolean == "1" || Boolean == "S");
        }

		public static DataRow GetCurrentRowFromComboBox(ComboBox ComboBoxSource)
		{
            //<--- Retorna a linha atual em combobox
			DataRow row = null;
			try
			{
				if (ComboBoxSource.SelectedItem != null)
					row = ((DataRowView) ComboBoxSource.SelectedItem).Row;
			}
			catch{}

			return row;
		}

		public static DataRow GetCurrentRowFromListBox(ListBox ListBoxSource)
		{
            //<--- Retorna a linha atual em ListBox
			DataRow row = null;
			try
			{
				if (ListBoxSource.SelectedItem != null)
					row = ((DataRowView) ListBoxSource.SelectedItem).Row;				
			}
			catch{}

			return row;
		}

		public static void ListBoxExchange(ListBox ListBoxSource,ListBox ListBoxTarget)
		{
            //<--- Troca items do ListBox
			DataRow row = null;

			try
			{
                if (ListBoxSource.SelectedItem != null)
				{
					DataTable tableTarget = (DataTable) ListBoxTarget.DataSource;
					DataTable tableSource = (DataTable) ListBoxSource.DataSource;

					row = ((DataRowView) ListBoxSource.SelectedItem).Row;

					tableTarget.Rows.Add(row.ItemArray);
					tableSource.Rows.Remove(row);				
				}
			}
			catch{}
		}

		public static void ListBoxToGridExchange(ListBox ListBoxSource,DataGridView DataGridTarget)
		{
            //<--- Move items do listbox para o datagrid
            DataRow row = null;

			try
			{
                if (ListBoxSource.SelectedItem != null)
				{
                    DataTable tableDataGridTarget = (DataTable)DataGridTarget.DataSource;
					DataTable tableSource = (DataTable) ListBoxSource.DataSource;

					row = ((DataRowView) ListBoxSource.SelectedItem).Row;

					tableDataGridTarget.Rows.Add(row.ItemArray);
					tableSource.Rows.Remove(row);				
				}
			}
			catch{}
		}

		public static void GridToListBoxExchange(DataGridView DataGridSource,ListBox ListBoxTarget)
		{
            //<--- Troca items do DataGridView
			DataRow row = null;

			try
			{
				int icell = DataGridSource.SelectedCells.Count;
				while (icell > 0)
				{
					icell--;

					row = ((DataTable) DataGridSource.DataSource).Rows[DataGridSource.SelectedCells[icell].RowIndex];
					if (row != null)
					{
						DataTable tableDataGridTarget = (DataTable) ListBoxTarget.DataSource;
						DataTable tableSource = (DataTable) DataGridSource.DataSource;

						tableDataGridTarget.Rows.Add(row.ItemArray);
						tableSource.Rows.Remove(row);				
					}
				}
			}
			catch{}
		}

		public static void ListBoxMoveItemUp(ListBox ListBoxSource)
		{
            //<--- Sobe o item na ordem de ordenação
			int index = ListBoxSource.SelectedIndex;
			DataRow row = null;
            DataRow rowTemp = null;

			try
			{
				if (ListBoxSource.SelectedItem != null && index > 0)
				{
                    DataTable tableSource = (DataTable) ListBoxSource.DataSource;

					row = ((DataRowView) ListBoxSource.SelectedItem).Row;

                    rowTemp = tableSource.NewRow();
                    rowTemp.ItemArray = row.ItemArray;

                    tableSource.Rows.Remove(row);
                    tableSource.Rows.InsertAt(rowTemp, index-1);                    				

                    ListBoxSource.SelectedIndex = index-1;
				}
			}
			catch{}
		}		

		public static DataRow GetCurrentRowFromDataGrid(DataGridView DataGridSource)
		{
            //<--- Pega a linha atual do DataGridView
			DataRow row = null;

			try
			{
				if (DataGridSource.CurrentRow != null)
                    row = ((DataRowView)DataGridSource.BindingContext[DataGridSource.DataSource, DataGridSource.DataMember].Current).Row;
            }
			catch {}

			return row;
		}
		
		public static void DataGridMoveItemUp(DataGridView DataGridSource)
		{
            //<--- Sobe o item de um datagridview para a posição anterior (na ordem de dataset)
            DataRow row = null;
            DataRow rowTemp = null;
            int rowIndex = 0;
            int columnIndex = 0;

            try
            {
                if (DataGridSource.CurrentRow != null)
                {
                    //<--- Descobre o item selecionado
                    rowIndex = DataGridSource.CurrentRow.Index;
                    columnIndex = DataGridSource.CurrentCell.ColumnIndex;

                    if (rowIndex > 0)
                    {
                        DataTable tableSource = (DataTable)DataGridSource.DataSource;

                        row = GetCurrentRowFromDataGrid(DataGridSource);

                        rowTemp = tableSource.NewRow();
                        rowTemp.ItemArray = row.ItemArray;

                        tableSource.Rows.Remove(row);
                        tableSource.Rows.InsertAt(rowTemp, rowIndex - 1);

                        DataGridSource.Rows[rowIndex].Cells[columnIndex].Selected = false;
                        DataGridSource.Rows[rowIndex - 1].Cells[columnIndex].Selected = true;
                        DataGridSource.CurrentCell = DataGridSource[columnIndex, rowIndex - 1];
                    }
                }
			}
			catch {}
		}

        public static void DataGridMoveItemDown(DataGridView DataGridSource)
        {
            //<--- Desce o item de um datagridview para a posição seguinte (na ordem de dataset)
            DataRow row = null;
            DataRow rowTemp = null;
            int rowIndex = 0;
            int columnIndex = 0;

            try
            {
                if (DataGridSource.CurrentRow != null)
                {
                    //<--- Descobre o item selecionado
                    rowIndex = DataGridSource.CurrentRow.Index;
                    columnIndex = DataGridSource.CurrentCell.ColumnIndex;

                    if (rowIndex + 1 < DataGridSource.Rows.Count)
                    {
                        DataTable tableSource = (DataTable)DataGridSource.DataSource;

                        row = GetCurrentRowFromDataGrid(DataGridSource);

                        rowTemp = tableSource.NewRow();
                        rowTemp.ItemArray = row.ItemArray;

                        tableSource.Rows.Remove(row);
                        tableSource.Rows.InsertAt(rowTemp, rowIndex + 1);

                        if (rowIndex + 1 < DataGridSource.Rows.Count)
                        {
                            DataGridSource.Rows[rowIndex].Cells[columnIndex].Selected = false;
                            DataGridSource.Rows[rowIndex + 1].Cells[columnIndex].Selected = true;
                            DataGridSource.CurrentCell = DataGridSource[columnIndex, rowIndex + 1];
                        }
                    }
                }
            }
            catch { }
        }

        public static void ListBoxMoveItemDown(ListBox ListBoxSource)
        {
            //<--- Desce o item na ordem de ordenação
            int index = ListBoxSource.SelectedIndex;
            DataRow row = null;
            DataRow rowTemp = null;

            try
            {
                if (ListBoxSource.SelectedItem != null && (index + 1) < ListBoxSource.Items.Count)
                {
                    DataTable tableSource = (DataTable)ListBoxSource.DataSource;

                    row = ((DataRowView)ListBoxSource.SelectedItem).Row;

                    rowTemp = tableSource.NewRow();
                    rowTemp.ItemArray = row.ItemArray;

                    tableSource.Rows.Remove(row);
                    tableSource.Rows.InsertAt(rowTemp, index + 1);

                    if ((index + 1) < ListBoxSource.Items.Count)
                        ListBoxSource.SelectedIndex = index + 1;
                }
            }
            catch { }
        }		

		public static ushort CRC16(string Data)
		{
            //<--- Calcula o CRC de uma String;
			ushort crc = 0;
			int i;
			ushort index;

			byte[] crc16Tab = new byte[]{0x00, 0x01, 0x01, 0x00, 0x01, 0x00, 0x00, 0x01, 
												0x01, 0x00, 0x00, 0x01, 0x00, 0x01, 0x01, 0x00 };
			try
			{
			    crc = 0;
				for(i = 0; i < Data.Length; i++)
				{
					index = Data[i];
					index = (ushort) ((index ^ (crc & 0xff)) & 0xff);
					crc >>= 8;
					
					if ((crc16Tab[index & 0x0F] ^ crc16Tab[index >> 4]) > 0)
						crc ^= 0xC001;

                    index <<= 6;
    				crc ^= index;

                    index <<= 1;
    				crc ^= index;
				}
			}
			catch {}

			return crc;			
		}

        public static ushort CRC16(byte[] Data)
        {
            //<--- Calcula o CRC de uma array de bytes;
            ushort crc = 0;
            int i;
            ushort index;

            byte[] crc16Tab = new byte[]{0x00, 0x01, 0x01, 0x00, 0x01, 0x00, 0x00, 0x01, 
												0x01, 0x00, 0x00, 0x01, 0x00, 0x01, 0x01, 0x00 };
            try
            {
                crc = 0;
                for (i = 0; i < Data.Length; i++)
                {
                    index = Data[i];
                    index = (ushort)((index ^ (crc & 0xff)) & 0xff);
                    crc >>= 8;

                    if ((crc16Tab[index & 0x0F] ^ crc16Tab[index >> 4]) > 0)
                        crc ^= 0xC001;

                    index <<= 6;
                    crc ^= index;

                    index <<= 1;
                    crc ^= index;
                }
            }
            catch { }

            return crc;
        }

		public static uint CRC32(string Data)
		{
            //<--- Calcula o CRC de 32 bits
            uint i, j;
            uint[] crc32Tab;
            uint crcAux;
            uint crc32 = 0;

			try
			{
                crc32Tab = new uint[256];

                for (i = 0; i < 256; i++)
                {
                    crcAux = i;

                    for (j = 1; j < 9; j++)
                    {
                        if ((crcAux & 1) > 0)
                            crcAux = (crcAux >> 1) ^ 0xEDB88320;
                        else
                            crcAux >>= 1;
                    }

                    crc32Tab[i] = crcAux;
                }

                crc32 = 0xFFFFFFFF;
                for (i = 0; i < Data.Length; i++)
                    crc32 = (crc32 >> 8) ^ crc32Tab[(Convert.ToInt16(Data[(int)i]) ^ crc32) & 0xFF];
			}
			catch {}
			
			return crc32;
		}		

		public static uint CRC32(byte[] Data)
        {
            //<--- Calcula o CRC de 32 bits
            uint i, j;
            uint[] crc32Tab;
            uint crcAux;
            uint crc32 = 0;

            try
            {
                crc32Tab = new uint[256];

                for (i = 0; i < 256; i++)
                {
                    crcAux = i;

                    for (j = 1; j < 9; j++)
                    {
                        if ((crcAux & 1) > 0)
                            crcAux = (crcAux >> 1) ^ 0xEDB88320;
                        else
                            crcAux >>= 1;
                    }

                    crc32Tab[i] = crcAux;
                }

                crc32 = 0xFFFFFFFF;
                for (i = 0; i < Data.Length; i++)
                    crc32 = (crc32 >> 8) ^ crc32Tab[(Convert.ToInt16(Data[(int)i]) ^ crc32) & 0xFF];
            }
            catch { }

            return crc32;
        }

        public static string FormatSpan(TimeSpan Time)
        {
            //<--- Formata um TimeSpan no formato 00:00:00
            return string.Format("{0:00}:{1:00}:{2:00}", Time.Hours, Time.Minutes, Time.Seconds);
        }

        public static string FormatSpanNoSecond(TimeSpan Time)
        {
            //<--- Formata um TimeSpan no formato 00:00, desconsiderado os segundos
            return string.Format("{0:00}:{1:00}", Time.Hours, Time.Minutes);
        }
        
        public static string WeekDayDescription(int WeekDay)
        {
            //<--- Retorna uma string conforme o dia da semana passado 
            string description = "";

            if (WeekDay == 1)
                description = Resources.GetString("Monday");
            else if (WeekDay == 2)
                description = Resources.GetString("Tuesday");
            else if (WeekDay == 3)
                description = Resources.GetString("Wednesday");
            else if (WeekDay == 4)
                description = Resources.GetString("Thursday");
            else if (WeekDay == 5)
                description = Resources.GetString("Friday");
            else if (WeekDay == 6)
                description = Resources.GetString("Saturday");
            else if (WeekDay == 0)
                description = Resources.GetString("Sunday");
            
            return description;
        }

        public static TimeSpan TimeWeekToTimeSpan(int TimeWeek)
        {
            int timeWeek = 0;
            int timeWeekWithoutWeekDay = 0;

            try
            {
                //<--- Calcula o dia da semana
                timeWeek = TimeWeek / 1440;
                timeWeekWithoutWeekDay = TimeWeek - (timeWeek * 1440);
            }

            catch { }

            return TimeSpan.FromSeconds(timeWeekWithoutWeekDay * 60);
        }

        public static int TimeWeekToWeekDay(int TimeWeek)
        {
            //<--- Retorna o dia da semana com base no timeweek
            int weekDay = 0;

            try
            {
                if (TimeWeek > 10080)  //<--- 1440 * 7 = 10080
                    weekDay = TimeWeek / 10080;
                else
                    weekDay = TimeWeek / 1440;
            }
            catch { }

            return weekDay;
        }

        public static uint DateTimeToUnix(DateTime DateTimeToConvert)
        {
            //<--- Converte um DateTime para formato Unix
            uint returnValue = 0;

            try
            {
                returnValue = (uint) (DateTimeToConvert - (new DateTime(1970, 1, 1, 0, 0, 0, 0))).TotalSeconds;
            }

            catch {}

            return returnValue;
        }

        public static string IntToEmptyStringWhenZero(int Value)
        {
            //<--- Retorna valor vazio ("") quando o valor for 0
            string retorno = "";
            
            try
            {
                if (Value != 0)
                    retorno = Value.ToString();
            }

            catch {}

            return retorno;
        }

        public static DateTime DateTimeNowStartDay()
        {
            //<--- Retorna o datetime da data atual com a hora como 00:00:00
            DateTime hoje = DateTime.Now;
            return new DateTime(hoje.Year, hoje.Month, hoje.Day, 0, 0, 0, 0);
        }

        public static DateTime DateTimeNowEndDay()
        {
            //<--- Retorna o datetime da data atual com a hora como 23:59:59
            DateTime hoje = DateTime.Now;
            return new DateTime(hoje.Year, hoje.Month, hoje.Day, 23, 59, 59, 0);
        }

        public static int TimeSpanToTimeWeek(TimeSpan Time, int WeekDay)
        {
            //<--- Converte um timespan para timeWeek
            //WeekDay: 0 - Domingo
            DateTime fromStart = TimeSpanToDateTimeUnix(Time);

            return (fromStart.Minute + (fromStart.Hour * 60) + (WeekDay * (24 * 60)));
        }

        public static int DateTimeToTimeWeek(DateTime DateTime)
        {
            //<--- Converte um datetime para timeWeek
            return (DateTime.Hour * 60) + DateTime.Minute +
                   ((int)DateTime.DayOfWeek * (24 * 60));
        }

        public static DateTime TimeWeekToDateTime(int TimeWeek, DateTime DateTime)
        {
            int total = 0;

            try
            {
                total = DateTimeToTimeWeek(DateTime);

                //<--- Transforma o DateTime tendo com base o primeiro dia da semana "Domingo"
                DateTime = DateTime.AddMinutes(total * -1);
                DateTime = DateTime.AddMinutes(TimeWeek);

                if (DateTime.Second > 0)
                    DateTime = DateTime.AddSeconds(DateTime.Second * -1);
            }
            catch {}
            
            return DateTime;
        }

        public static uint ifthen(bool Condition, uint Result1, uint Result2)
        {
            if (Condition)
                return Result1;
            else
                return Result2;
        }

        public static string ifthen(bool Condition, string Result1, string Result2)
        {
            if (Condition)
                return Result1;
            else
                return Result2;
        }

        public static string ConcatAnotherBarWithName(string Text)
        {
            string all = "";

            try
            {
                string[] nameComplete = Text.Split('\\');
                for (int i = 0; i < nameComplete.Length - 1; i++)
                {
                    all = all + nameComplete[i] + @"\\";
                }

                all += nameComplete[nameComplete.Length - 1]; 
            }

            catch { }

            return all;
        }

        public static string WhenEmptyReturnZero(string Text)
        {
            //<--- Retorna 0 quando a string estiver vazia
            string retorno = Text;

            if (Text == null || Text.Length == 0)
                retorno = "0";

            return retorno;
        }

        public static bool ProcessStart(string PathAndApplication, bool WaitTerminate, Form OwnerForm, string Arguments)
        {
            //<--- Chama a execução de um programa indicado pelo parâmetro PathAndApplication
            bool retorno = false;
            string ApplicationName;
            string ApplicationExtension;
            string ApplicationInstallationPath;

            try
            {
                ApplicationName = Path.GetFileNameWithoutExtension(PathAndApplication);
                ApplicationExtension = Path.GetExtension(PathAndApplication);
                ApplicationInstallationPath = Path.GetDirectoryName(PathAndApplication);

                Process process = new Process();
                process.EnableRaisingEvents = false;
                process.StartInfo.WorkingDirectory = ApplicationInstallationPath;
                process.StartInfo.FileName = ApplicationName + ApplicationExtension;
                process.StartInfo.Arguments = Arguments;
                process.Start();

                if (WaitTerminate)
                {
                    try
                    {
                        if (OwnerForm != null)
                            OwnerForm.Enabled = false;

                        while (!process.HasExited)
                            Application.DoEvents();
                    }
                    finally
                    {
                        if (OwnerForm != null)
                            OwnerForm.Enabled = true;
                    }
                }

                retorno = true;
            }
            catch { }

            return retorno;
        }

        public static ushort RowStringToUShort(object Value)
        {
            //<--- Converte Value em ushort
            ushort temp = 0;

            try
            {
                //<--- Caso Value seja diferente de null realiza a conversão para ushort
                if (Value != null)
                    temp = Convert.ToUInt16(Value.ToString());
            }
            catch { }

            return temp;
        }

        public static short RowStringToShort(object Value)
        {
            //<--- Converte Value em short
            short temp = 0;

            try
            {
                //<--- Caso Value seja diferente de null realiza a conversão para short
                if (Value != null)
                    temp = Convert.ToInt16(Value.ToString());
            }
            catch { }

            return temp;
        }

        public static int RowStringToInt(object Value)
        {
            //<--- Converte Value em int
            int temp = 0;

            try
            {
                //<--- Caso Value seja diferente de null realiza a conversão para int
                if (Value != null)
                    temp = Convert.ToInt32(Value.ToString());
            }
            catch { }

            return temp;
        }

        public static string RowToString(object Value)
        {
            //<--- Faz a conversão de um object Value para string, caso Value seja null retorna "".
            string temp = "";

            try
            {
                //<--- Caso Value não seja null e não seja um valor vazio do banco realiza a conversão para string
                if (Value != null && !(Value is DBNull))
                    temp = Value.ToString();
            }
            catch { }

            return temp;
        }

        public static string RowToString(object Value, int End)
        {
            //<--- Converte um objeto no comprimento indicado por End
            string retorno = "";

            try
            {
                if (Value != null && !(Value is DBNull))
                {
                    retorno = Value.ToString();
                    
                    //Trunca o tamanho da string
                    if (retorno.Length >= End)
                        retorno = retorno.Substring(0, End);
                }
            }
            catch {}

            return retorno;
        }
        
        public static string TruncString(string Value, int End)
        {
            //<--- Trunca a string no comprimento indicado por End
            if (Value.Length >= End)
                return Value.Substring(0, End);

            return Value;
        }        

        public static string RowDateTimeToString(object Value)
        {
            //<--- Converte um valor para datetime
            string temp = "";

            try
            {
                temp = DateTimeToString(DateTimeSqlToDateTime(Value));
            }
            catch { }

            return temp;
        }

        public static string RowDateTimeToString(object Value, string Picture)
        {
            //<--- Converte um valor para datetime de acordo o picture passado
            string temp = "";

            try
            {
                temp = DateTimeSqlToDateTime(Value).ToString(Picture);
            }
            catch { }

            return temp;
        }

        public static string DateTimeToString(DateTime Value)
        {
            //<--- Converte um valor para datetime
            string temp = "";

            try
            {
                temp = Value.ToShortDateString() + " " + Value.ToLongTimeString();
            }
            catch { }

            return temp;
        }

        public static string DateTimeToString(DateTime Value, string Picture)
        {
            //<--- Converte um valor para datetime de acordo o picture passado
            string temp = "";

            try
            {
                temp = Value.ToString(Picture);
            }
            catch { }

            return temp;
        }

        public static long RowStringToLong(object Value)
        {
            //<--- Converte o Value para long
            long temp = 0;

            try
            {
                temp = Convert.ToInt64("0" + Value.ToString());
            }

            catch { }

            return temp;
        }

        public static uint RowStringToUInt32(object Value)
        {
            //<--- Converte o Value para uint
            uint temp = 0;

            try
            {
                temp = Convert.ToUInt32("0" + Value.ToString());
            }

            catch { }

            return temp;
        }

        public static ushort RowStringToUInt16(object Value)
        {
            //<--- Converte o Value para ushort
            ushort temp = 0;

            try
            {
                temp = Convert.ToUInt16("0" + Value.ToString());
            }

            catch { }

            return temp;
        }

        public static byte[] HexaStringToByte(string Value)
        {
            //<--- Converte uma string de Hexa para array de bytes
            int x;
            string hexaAux;
            byte[] retorno = new byte[]{ 0x00};

            try
            {
                //<--- Corrige o tamanho do ID caso seja necessário
                if ((Value.Length % 2) != 0)
                    Value = "0" + Value;

                retorno = new byte[Value.Length / 2];

                for (x=0;x<Value.Length;x+=2)
                {
                    hexaAux = Value.Substring(x,2);
                    retorno[x/2] = byte.Parse(hexaAux, System.Globalization.NumberStyles.HexNumber);
                }
            }
            catch {}

            return retorno;
        }

        public static long HexaStringToUnixDateTime(string Value)
        {
            //<--- Converte Hexa para Long
            long retorno = 0;
            
            try
            {
                //<--- Caso o tamanho do valor seja válido converte
                if (Value.Length == 8)
                    retorno = HexaStringToLong(Value);
            }

            catch { }

            return retorno;
        }

        public static int HexaStringToInt(string Value)
        {
            //<--- Converte Hexa para Int
            return (int)HexaStringToLong(Value);
        }

        public static long HexaStringToLong(string Value)
        {
            //<--- Converte hexa para UInt
            byte[] temp = new byte[4];

            try
            {
                //<--- Completa se o valor for pequeno
                Value = ConcatAndFillWithLeftChar(Value,"0",8);

                if (Value.Length == 8)
                {
                    temp[3] = byte.Parse(Value.Substring(0, 2), System.Globalization.NumberStyles.HexNumber);
                    temp[2] = byte.Parse(Value.Substring(2, 2), System.Globalization.NumberStyles.HexNumber);
                    temp[1] = byte.Parse(Value.Substring(4, 2), System.Globalization.NumberStyles.HexNumber);
                    temp[0] = byte.Parse(Value.Substring(6, 2), System.Globalization.NumberStyles.HexNumber);
                }
            }

            catch { }
			
			return BitConverter.ToUInt32(temp,0);
        }

        public static string ByteToStringHex(byte[] Bytes)
        {
            //<--- Converte a array de Bytes para uma string formatada
            int pos = 0;
            string retValue = "";
            
            try
            {
                for (; pos<Bytes.Length; pos ++)
                    retValue += string.Format("{00:X2}", Bytes[pos]);
            }
            
            catch {}
            
            return retValue;
        }

        public static string GetPriorPath(string Path)
        {
            string priorPath = Path;

            try
            {
                if (priorPath != null && priorPath.LastIndexOf(System.IO.Path.DirectorySeparatorChar) == (Path.Length - 1))
                    priorPath = priorPath.Substring(0, priorPath.LastIndexOf(System.IO.Path.DirectorySeparatorChar));

                if (priorPath != null && priorPath.LastIndexOf(System.IO.Path.DirectorySeparatorChar) > 0)
                    priorPath = priorPath.Substring(0, priorPath.LastIndexOf(System.IO.Path.DirectorySeparatorChar));
            }

            catch { }

            return priorPath;
        }

        public static string GetCurrentPath()
        {
            //<--- Retorna o nome do diretorio corrente, proporcionando ambiente de desenvolvimento
            return GetPathDesenv(Path.GetDirectoryName(Application.ExecutablePath));
        }

        public static string GetInstallationPath()
        {
		   //<--- Pega o path no registro do windows
            RegistryKey installationPath = Registry.LocalMachine;
            RegistryKey Path = null;
            string pathInformation = "";

            Path = installationPath.OpenSubKey("SOFTWARE\\NORRIDOR");
            if (Path == null) Path = installationPath.OpenSubKey("SOFTWARE\\Wow6432Node\\NORRIDOR");

			if (Path != null)
                pathInformation = (String)Path.GetValue("InstallPath", "");

			return pathInformation;
        }

        public static string GetApplicationName()
        {
            //<--- Pega o nome da aplicação
            string cName = Path.GetFileName(Application.ExecutablePath);
            return cName.Remove(cName.Length - 4);
        }

        public static string GetProgramDataPath()
        {
           //<--- Pega o path no registro do windows
            RegistryKey programDataPath = Registry.LocalMachine;
            RegistryKey Path = null;
            string dataInformation = "";

            Path = programDataPath.OpenSubKey("SOFTWARE\\NORRIDOR");
            if (Path == null) Path = programDataPath.OpenSubKey("SOFTWARE\\Wow6432Node\\NORRIDOR");

			if (Path != null)
                dataInformation = (String)Path.GetValue("ProgramData", "");

			return dataInformation;
        }

        public static bool CheckPath()
        {
            //<--- Verifica se o programa esta sendo executado no diretorio de instalação
            bool retorno = false;

            if (GetInstallationPath() != null && GetInstallationPath().Length > 0)
            {
                if (File.Exists(PathCombine(false, new string[] { Path.GetDirectoryName(Application.ExecutablePath), "debug.txt" })) ||
                   Path.GetDirectoryName(Application.ExecutablePath).ToUpper().Contains(GetInstallationPath().ToUpper()))
                    retorno = true;
            }

            return retorno;
        }

        public static int ConvertStringToInt32(string Value)
        {
            //<--- Converte o valor para int.
            int val = 0;
            try
            {
                val = Convert.ToInt32(Value);
            }
            catch { }
            
            return val;
        }
        
        public static long ConvertStringToLong(string Value)
        {
            //<--- Converte o valor para long.
            long valueLong = 0;
            try
            {
                valueLong = Convert.ToInt64(Value);
            }
            catch { }

            return valueLong;
        }

        public static byte[] MaskWithXor(byte[] DataToEncrypt, byte Key)
        {
            //<--- Aplica o mascaramento em um parâmetro utilizando xor
            try
            {
                for (int cont = 0; cont < DataToEncrypt.Length; cont++)
                    DataToEncrypt[cont] = (byte)(DataToEncrypt[cont] ^ Key);
            }

            catch {}

            return DataToEncrypt;
        }

        public static string GetPathDesenv(string PriorPath)
		{
			//<--- Ajusta o path quando em modo desenvolvimento
			if (PriorPath != null && PriorPath.Length > 0)
			{
				if (PriorPath.Contains("PriterenDados"))
				{
					PriorPath = @"C:\Arquivos de programas\Priteren\Gol";

					if (StructApplication != null && StructApplication.Length > 0)
                        PriorPath = PathCombine(true,new string[]{PriorPath,StructApplication});
				}
			}

			return PriorPath;
		}			

        public static void ValidPictureCoordinate(object sender, KeyPressEventArgs e)
        {
            //<--- Faz a valdação dos caracteres válidos para o campo latitude e longitude do picture
            TextBox control = (TextBox)sender;

            try
            {
                if (e.KeyChar != 8)
                {
                    if ((e.KeyChar >= '0' && e.KeyChar <= '9') || e.KeyChar == '.' || e.KeyChar == '-')
                    {
                        if (e.KeyChar == '.')
                            if (control.Text.IndexOf(".") > 0 || control.Text.Length == 0)
                                e.Handled = true;

                        if (e.KeyChar == '-')
                            if (control.Text.IndexOf("-") > 0 || control.SelectionStart > 0)
                                e.Handled = true;
                    }
                    else
                    {
                        e.Handled = true;
                    }
                }
            }
            catch { }
        }

        public static void SetDirectorySeparatorAndCreate(ref string Directory)
        {
            //<--- Faz a inclusão de uma separador no final de um caminho de diretório e cria o diretório caso o mesmo não exista
            try
            {
                if (Directory != null)
                {
                    if (Directory.Length > 0)
                        if (Directory.Substring(Directory.Length - 1) != System.IO.Path.DirectorySeparatorChar.ToString())
                            Directory += System.IO.Path.DirectorySeparatorChar.ToString();

                    if (!System.IO.Directory.Exists(Directory))
                        System.IO.Directory.CreateDirectory(Directory);
                }
            }

            catch { }
        }

        public static void CreateDirectory(string Directory)
        {
            //<--- Cria o diretório caso o mesmo não exista
            try
            {
                if (Directory != null && !System.IO.Directory.Exists(Directory))
                    System.IO.Directory.CreateDirectory(Directory);
            }

            catch { }
        }

        public static bool DebugMode()
        {
            return File.Exists(Path.GetDirectoryName(Application.ExecutablePath) + 
                                    System.IO.Path.DirectorySeparatorChar.ToString() + "debug.txt");
        }        

        public static DateTime DateTimeSetTime(DateTime DateTime, TimeSpan Time)
        {
            //<--- Cria um datetime com uma hora passado por TimeSpan
            DateTime = DateTime.Subtract(DateTime.TimeOfDay);
            DateTime = DateTime.Add(Time);

            return DateTime;
        }

        public static string PathCombine(bool InsertSeparatorChar, params string[] Path)
        {
			//<--- Monta paths
			uint index = 0;
			string path = "";

            try
            {
				if (Path.Length > 0)
				{
				    path = Path[index++];

					while (index < Path.Length)
                        path = System.IO.Path.Combine(path,Path[index++]);
				}

                if (InsertSeparatorChar)
                    path += System.IO.Path.DirectorySeparatorChar.ToString();
            }
			
			catch{}

			return path;
        }

        public static string StringDump(string Text)
        {
            //<--- Converte os caracteres fora do intervalo imprimível para entidades xml
            string retorno = "";

            try
            {
                foreach (char c in Text.ToCharArray())
                {
                    if ((c < ' ') || (c > '~'))
                        retorno += "&#x" + (Convert.ToByte(c).ToString("X2")) + ";";
                    else
                        retorno += c;
                }
            }
            catch { }

            return retorno;
        }

        public static string ConvertStringToSqlString(string Text)
        {
            //<--- Esta função faz o tratamento de aspas simples e duplas em todas string que possuirem estes caracteres
            StringBuilder answer = new StringBuilder();
            int position = 0;

            try
            {
                if (Text != null)
                {
                    for (; position < Text.Length; position++)
                    {
                        if (Text[position] != '\'' && Text[position] != '\"')
                            answer.Append(Text[position]);
                        else if (Text[position] == '\'')
                            answer.Append("`");
                        else if (Text[position] == '\"')
                            answer.Append("``");
                    }
                }
            }
            catch { }

            return "'" + answer.ToString() + "'";
        }

        public static string StringToZeroWhenEmpty(string Value)
        {
            //<--- Transforma uma string vazia para zero
            try
            {
                if (Value == null || Value.Length == 0)
                    Value = "0";
            }
            catch { }

            return Value;
        }

        public static bool ConvertStringToBool(string Value)
        {
            //<--- Converte um valor string para booleano, aceita "1", "S", "s", "Y" e "y" para conversão em "True"
            return (Value != null && (Value == "1" || Value == "S" || Value == "s"  || Value == "Y" || Value == "y" ));
        }

        public static string ConvertCoordinateToIdentifier(string Value)
        {
            //<--- Converte uma string de coordenada (latitude ou longitude sem casa decimais) para string de Hexa
            string retorno = ""; 

            try
            {
                string tempString = "";
                decimal tempDecimal;
                decimal truncDecimal;
                decimal totalParte;

                //<--- Cria um informador de casa decimal
                System.Globalization.NumberFormatInfo provider = new System.Globalization.NumberFormatInfo();
                provider.NumberDecimalSeparator = ".";

                tempDecimal = decimal.Parse(Value, provider);

                //<--- Pega apenas a parte decimal de Value
                truncDecimal = tempDecimal - (int) tempDecimal;

                //<--- Separa a parte inteira da decimal, sobrando apenas número inteiro
                totalParte = tempDecimal - (truncDecimal);

                //<--- Verifica se é um número negativo
                if (totalParte < 0)
                {
                    //<--- Utiliza ID 70 para negativo e 71 positivo
                    retorno += "70";
                    totalParte = totalParte * decimal.MinusOne;
                }
                else
                {
                    retorno += "71";
                }

                if (truncDecimal < 0)
                    truncDecimal = truncDecimal * decimal.MinusOne;

                tempString = ((byte)totalParte).ToString();

                //<--- Ajusta o número para que tenha sempre 4 dígitos
                if (tempString.Length == 1 || tempString.Length == 3)
                    tempString = "0" + tempString;

                if (tempString.Length >= 2)
                    retorno += string.Format("{0:X2}", Int32.Parse(tempString.Substring(0, 2)));

                if (tempString.Length >= 4)
                    retorno += string.Format("{0:X2}", Int32.Parse(tempString.Substring(2, 2)));

                retorno += "72";

                truncDecimal = truncDecimal * 10000;
                tempString = ((long)truncDecimal).ToString();

                //<--- Ajusta o número para que tenha sempre 4 dígitos
                if (tempString.Length == 1 || tempString.Length == 3)
                    tempString += "0";

                if (tempString.Length >= 2)
                    retorno += string.Format("{0:X2}", Int32.Parse(tempString.Substring(0, 2)));

                if (tempString.Length >= 4)
                    retorno += string.Format("{0:X2}", Int32.Parse(tempString.Substring(2, 2)));
            }
            catch {}

            return retorno;
        }

        public static string ConvertIdentifierToCoordinate(string Value)
        {
            //<--- Converte uma string de Identifier para coordenada (latitude ou longitude sem casa decimais)
            string retorno = "";
            int posicao = 0;

            try
            {
                //<--- Valida o tipo de identifier
                if (Value != null && Value.Length > 2)
                {
                    if (Value.Substring(0, 2) == "F2")
                    {
                        posicao += 2;

                        while (posicao < Value.Length-2)
                        {
                            if (Value.Substring(posicao, 2) == "70")
                                retorno += "-";
                            else if (Value.Substring(posicao, 2) == "71")
                                retorno += "";
                            else if (Value.Substring(posicao, 2) == "72")
                                retorno += ".";
                            else if (Value.Substring(posicao, 2) == "73")
                                retorno += ",";
                            else
                                retorno += HexaStringToInt(Value.Substring(posicao, 2));

                            posicao += 2;
                        }
                    }
                }
            }
            catch {}

            return retorno;
        }

        public static string ConvertCoordinateToIdentifier(string Latitude, string Longitude)
        {
            //<--- Converte uma string de Latitude e Longitude para Identifier de AVL (F2) incluindo o CRC8
            string retorno = "F2";
            byte[] strHex;
            byte CRCAux = 00;

            string rawData = retorno + ConvertCoordinateToIdentifier(Latitude) + "73" + ConvertCoordinateToIdentifier(Longitude);

            //<--- Calcula o CRC
            strHex = HexaStringToByte(rawData);
            if (strHex.Length >= 2)
            { 
                Array.Reverse(strHex, 1, strHex.Length - 1);
                CRCAux = CRC.CCRC8.Calc(0, strHex, (uint) strHex.Length);
            }

            return rawData + string.Format("{00:X2}", CRCAux);
        }

        public static string GetLatitude(string Value)
        {
            //<--- Captura a Latitude de uma string formatada "-20.32,-40.2"
            string[] splitecord;
            string retorno = "0.00";

            splitecord = Value.Split(',');

            if (splitecord.Length >= 1)
                retorno = splitecord[0];

            return retorno;
        }

        public static string GetLongitude(string Value)
        {
            //<--- Captura a Longitude de uma string formatada "-20.32,-40.2"
            string[] splitecord;
            string retorno = "0.00";

            splitecord = Value.Split(',');

            if (splitecord.Length >= 2)
                retorno = splitecord[1];

            return retorno;
        }

        public static string GetAltitude(string Value)
        {
            //<--- Captura a Altitude de uma string formatada "-20.32,-40.2,10.5"
            string[] splitecord;
            string retorno ="0.00";

            splitecord = Value.Split(',');

            if (splitecord.Length >= 3)
                retorno = splitecord[2];

            return retorno;
        }
        	
        public static double StringToDouble(string Value)
        {
            //<--- Converte uma string em double
            double retorno = 0;

            try
            {
                retorno = double.Parse(Value);
            }
            catch {}

            return retorno;
        }

        public static byte CalcIndentifierCRC(string Identifier)
        {
            //<--- Calcula o CRC de um Identifier
            byte[] strHex;
            byte CRCAux = 00;

            CRCAux = 00;

            //<--- Calcula o CRC
            strHex = HexaStringToByte(Identifier);
            if (strHex.Length >= 8)
            {
                Array.Reverse(strHex, 1, strHex.Length - 2);
                CRCAux = CRC.CCRC8.Calc(0, strHex, (uint)strHex.Length-1);
            }

            return CRCAux;
        }

        public static string CoordinateDecimalTrunc(string Value, int Count)
        {
            //<--- Trunca uma string de coordenada em quatro casas decimais
            string retorno = Value;

            try
            {
                int position = Value.IndexOf('.');

                if (position > 0)
                    if (Value.Length - position > 4)
                        retorno = Value.Substring(0,position + 5);
            }

            catch {}

            return retorno;
        }

		public static MutexSecurity CreateMutexSecurity()
		{
            //<--- Cria uma regra de segurança
            MutexSecurity mutexSecurity = new MutexSecurity();
            MutexAccessRule rule = new MutexAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), MutexRights.FullControl, AccessControlType.Allow);
            mutexSecurity.AddAccessRule(rule);

            return mutexSecurity;
		}
    }
}
