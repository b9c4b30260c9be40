/*
 * Loads and stores the licence file Register.xml. Load walks the file in a fixed section order
 * (Register, ApplicationModule, Product, Option, Operation, RemoteDownload, then a closing Check),
 * decrypting each attribute through one shared CDeCryptography and comparing a checksum per
 * record. Each section is read only while the checks before it passed, and FILE_OK requires the
 * closing Check to match a checksum over every decrypted value read. SaveInFile writes raw text
 * under the installation path and keeps a backup of the previous file, whereas Load reads under
 * the program data path unless FileNameAndPath is set; Save serializes this object to a separate
 * Config path.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml.Serialization;
using System.Xml;
using System.IO;
using ErrorControl;
using CustomFunction;
using InstallInformation;

namespace Licence
{
    public class CLicenceXML
    {
        public CLicenceRegister LicenceRegister;
        public CLicenceOptions LicenceOptions;
        public List<CLicenceApplicationModule> LicenceApplicationModuleList;
        public List<CLicenceProduct> LicenceProductList;
        public List<CLicenceOperation> LicenceOperationList;
        public List<CLicenceRemoteDownload> LicenceRemoteDownloadList;
        /// <summary>
        /// Shared by every section; each DeCrypt overwrites its value, so every Get call must come
        /// before the next DeCrypt.
        /// </summary>
        protected CDeCryptography DeCryptography;
        /// <summary>
        /// When non-empty, Load reads this path instead of Register\Register.xml under the program
        /// data folder.
        /// </summary>
        public String FileNameAndPath;
        public Int64 CodeCheck;

        /// <summary>
        /// Load returns FILE_NOT_FOUND when the file is missing, FILE_IS_INVALID when it exists but
        /// the closing Check is not reached or does not match, and FILE_OK only when that final
        /// comparison succeeds.
        /// </summary>
        public const Int32 FILE_OK = 0;
        public const Int32 FILE_NOT_FOUND = 1;
        public const Int32 FILE_IS_INVALID = 2;
        /// <summary>
        /// When false, Load skips both the Product section and the closing whole-file Check.
        /// </summary>
        public Boolean ProductCheck;
    


        public CLicenceXML()
        {
            FileNameAndPath = "";
            LicenceRegister = new CLicenceRegister();
            LicenceOptions = new CLicenceOptions();
            LicenceApplicationModuleList = new List<CLicenceApplicationModule>();
            LicenceOperationList = new List<CLicenceOperation>();
            LicenceProductList = new List<CLicenceProduct>();
            LicenceRemoteDownloadList = new List<CLicenceRemoteDownload>();
            DeCryptography = new CDeCryptography();
            ProductCheck = true;

            // Placeholder values kept until Load replaces them; CheckInstall compares against this
            // InstallCode if no Register record is read.
            LicenceRegister.InstallCode = "01";
            LicenceRegister.LicenceCode = "02";
            LicenceRegister.RegisterCode = "03";
        }


        /// <summary>
        /// Writes Text as the new Register.xml and keeps the previous file as Register.old. It
        /// returns true only when the write completes; on failure it deletes the partial file and
        /// moves Register.old back, restoring the earlier contents.
        /// </summary>
        public Boolean SaveInFile(String Text)
        {
            String ProgramDataPath;
            String FileName;
            String FileNameOld;
            Boolean Done;

            Done = false;
            ProgramDataPath = CCustomFunction.GetInstallationPath();
            FileName = CCustomFunction.PathCombine(false, ProgramDataPath, "Register", "Register.xml");
            Directory.CreateDirectory(ProgramDataPath + Path.DirectorySeparatorChar + "Register");

            FileNameOld = Path.GetDirectoryName(FileName) + "\\" + "Register" + ".old";
            // Any earlier backup is deleted first because File.Move throws when the destination
            // already exists.
            if (File.Exists(FileNameOld))
            {
                File.Delete(FileNameOld);
            }

            if (File.Exists(FileName))
            {
                // This step sits outside the try, so a failure in the delete or the move
                // propagates to the caller instead of returning false.
                File.Move(FileName, FileNameOld);
            }

            try
            {
                StreamWriter Sw = File.CreateText(FileName);

                Sw.WriteLine(Text);
                Sw.Close();

                // Done is set only after Close, so a failure while flushing also triggers the
                // restore below.
                Done = true;
            }
            catch
            {

                if (File.Exists(FileName))
                {
                    File.Delete(FileName);
                }

                if (File.Exists(FileNameOld))
                {
                    File.Move(FileNameOld, FileName);
                }
            }


            return Done;
        }

        public Int32 Load()
        {
            String ProgramDataPath;
            String FileName;
            Int32 Result;
            Boolean CheckIsOk;
            XmlTextReader TextReader;
            XmlReader Reader;
            CLicenceApplicationModule LicenceApplicationModule;
            CLicenceProduct LicenceProduct;
            CLicenceOperation LicenceOperation;
            CLicenceRemoteDownload LicenceRemoteDownload;
            System.Text.StringBuilder SBCheckString = new System.Text.StringBuilder();
            System.Text.StringBuilder SBCheckTotal = new System.Text.StringBuilder();
            String Check = "";

            // Result starts as FILE_NOT_FOUND, becomes FILE_IS_INVALID once the file is found, and
            // changes to FILE_OK only at the closing whole-file check.
            Result = FILE_NOT_FOUND;
            // Starts true so that a missing file logs only FileRegisterXmlNotFound and not
            // InvalidRegister as well.
            CheckIsOk = true;
            ProgramDataPath = CCustomFunction.GetProgramDataPath();
            FileName = CCustomFunction.PathCombine(false, ProgramDataPath, "Register", "Register.xml");

            if (FileNameAndPath.Length > 0)
            {
                FileName = FileNameAndPath;
            }

            // The default Register folder is created even when a custom FileNameAndPath is used.
            Directory.CreateDirectory(CCustomFunction.PathCombine(false, ProgramDataPath, "Register"));

            if (File.Exists(FileName))
            {
                Result = FILE_IS_INVALID;
                TextReader = new XmlTextReader(FileName);

                try
                {
                    // ReadToFollowing only moves TextReader forward, so sections must appear in
                    // the file in the order read here; a section placed before one already passed
                    // is not found.
                    if (TextReader.ReadToFollowing("Register") == true)
                    {
                        // ReadSubtree limits the REC search to this element; reading from it
                        // advances TextReader too, so the next section search continues from where
                        // this one stopped.
                        Reader = TextReader.ReadSubtree();

                        // Only the first REC of the Register section is read.
                        if (Reader.ReadToFollowing("REC") == true && Reader.AttributeCount >= 3)
                        {
                            // SBCheckString collects one record's attribute hex text exactly as
                            // stored, for that record's checksum; SBCheckTotal collects the
                            // decrypted values of all records, for the closing Check.
                            SBCheckString.Length = 0;

                            // LicenceCode.
                            Reader.MoveToAttribute("LicenceCode");
                            // DeCrypt converts the hex text to bytes, removes the XOR mask and
                            // RSA-decrypts the result; GetString returns an empty string when
                            // decryption failed.
                            DeCryptography.DeCrypt(Reader.Value);
                            LicenceRegister.LicenceCode = DeCryptography.GetString();
                            SBCheckString.Append(Reader.Value);
                            SBCheckTotal.Append(DeCryptography.GetString());

                            // InsntallCode.
                            Reader.MoveToAttribute("InstallCode");
                            DeCryptography.DeCrypt(Reader.Value);
                            LicenceRegister.InstallCode = DeCryptography.GetString();
                            SBCheckString.Append(Reader.Value);
                            SBCheckTotal.Append(DeCryptography.GetString());

                            // RegisterCode.
                            Reader.MoveToAttribute("RegisterCode");
                            DeCryptography.DeCrypt(Reader.Value);
                            LicenceRegister.RegisterCode = DeCryptography.GetString();
                            SBCheckString.Append(Reader.Value);
                            SBCheckTotal.Append(DeCryptography.GetString());

                            // PackageCode.
                            Reader.MoveToAttribute("PackageCode");
                            DeCryptography.DeCrypt(Reader.Value);
                            LicenceRegister.PackageCode = DeCryptography.GetString();
                            SBCheckString.Append(Reader.Value);
                            SBCheckTotal.Append(DeCryptography.GetString());

                            // Check.
                            Reader.MoveToAttribute("Check");
                            DeCryptography.DeCrypt(Reader.Value);
                            // Check is decrypted to text and compared with GetCheck of the stored
                            // attribute text, not of the decrypted values.
                            Check = DeCryptography.GetString();
                        }
                    }

                    // A mismatch here stops every later section from loading and is logged as
                    // InvalidRegister at the end.
                    CheckIsOk = (CLicenceCheck.GetCheck(SBCheckString.ToString()) == Check);

                    #region ApplicationModule.
                    if (CheckIsOk == true && TextReader.ReadToFollowing("ApplicationModule") == true)
                    {
                        Reader = TextReader.ReadSubtree();

                        // Every REC in the section is read; a record with fewer than three
                        // attributes is skipped and leaves CheckIsOk unchanged.
                        while (Reader.ReadToFollowing("REC") == true)
                        {
                            if (Reader.AttributeCount >= 3)
                            {
                                SBCheckString.Length = 0;
                                LicenceApplicationModule = new CLicenceApplicationModule();

                                // ApplicationModule Code.
                                Reader.MoveToAttribute("Code");
                                DeCryptography.DeCrypt(Reader.Value);
                                // GetIntFromHex narrows the decrypted hex value to Int32.
                                LicenceApplicationModule.Code = DeCryptography.GetIntFromHex();
                                SBCheckString.Append(Reader.Value);
                                SBCheckTotal.Append(DeCryptography.GetString());

                                // Register.
                                Reader.MoveToAttribute("Register");
                                DeCryptography.DeCrypt(Reader.Value);
                                LicenceApplicationModule.Register = DeCryptography.GetDateTimeFromHex();
                                SBCheckString.Append(Reader.Value);
                                SBCheckTotal.Append(DeCryptography.GetString());


                                // Check.
                                Reader.MoveToAttribute("Check");
                                DeCryptography.DeCrypt(Reader.Value);
                                // The Check value is kept on the record as a number and also as
                                // the text compared below.
                                LicenceApplicationModule.Check = DeCryptography.GetLongFromHex();
                                Check = DeCryptography.GetString();

                                // The per-record check takes the MD5 of the Code hex text followed
                                // by the Register hex text, and it must equal the decrypted Check.
                                CheckIsOk = (CLicenceCheck.GetCheck(SBCheckString.ToString()) == Check);
                                LicenceApplicationModuleList.Add(LicenceApplicationModule);
                            }
                        }
                    }
                    #endregion

                    #region Product.
                    // Product records are read only when ProductCheck is true.
                    if (ProductCheck == true && CheckIsOk == true && TextReader.ReadToFollowing("Product") == true)
                    {
                        Reader = TextReader.ReadSubtree();

                        while (Reader.ReadToFollowing("REC") == true)
                        {
                            if (Reader.AttributeCount >= 3)
                            {
                                SBCheckString.Length = 0;
                                LicenceProduct = new CLicenceProduct();

                                // Product Code.
                                Reader.MoveToAttribute("Code");
                                DeCryptography.DeCrypt(Reader.Value);
                                LicenceProduct.Code = DeCryptography.GetIntFromHex();
                                SBCheckString.Append(Reader.Value);
                                SBCheckTotal.Append(DeCryptography.GetString());

                                // Model Code.
                                Reader.MoveToAttribute("ModelCode");
                                DeCryptography.DeCrypt(Reader.Value);
                                LicenceProduct.ModelCode = DeCryptography.GetIntFromHex();
                                SBCheckString.Append(Reader.Value);
                                SBCheckTotal.Append(DeCryptography.GetString());

                                // Serial.
                                Reader.MoveToAttribute("Serial");
                                DeCryptography.DeCrypt(Reader.Value);
                                LicenceProduct.Serial = DeCryptography.GetString();
                                SBCheckString.Append(Reader.Value);
                                SBCheckTotal.Append(DeCryptography.GetString());

                                // Check.
                                Reader.MoveToAttribute("Check");
                                DeCryptography.DeCrypt(Reader.Value);
                                LicenceProduct.Check = DeCryptography.GetLongFromHex();
                                Check = DeCryptography.GetString();

                                CheckIsOk = (CLicenceCheck.GetCheck(SBCheckString.ToString()) == Check);
                                LicenceProductList.Add(LicenceProduct);
                            }
                        }
                    }
                    #endregion

                    #region Options.
                    if (CheckIsOk == true && TextReader.ReadToFollowing("Option") == true)
                    {
                        Reader = TextReader.ReadSubtree();

                        // Options holds a single REC, like Register, so only the first record is
                        // read.
                        if (Reader.ReadToFollowing("REC") == true && Reader.AttributeCount >= 3)
                        {
                            SBCheckString.Length = 0;

                            // Max Checkpoints Monitor.
                            Reader.MoveToAttribute("MaxCheckPointMonitor");
                            DeCryptography.DeCrypt(Reader.Value);
                            LicenceOptions.MaxCheckPointMonitor = DeCryptography.GetLongFromHex();
                            SBCheckString.Append(Reader.Value);
                            SBCheckTotal.Append(DeCryptography.GetString());

                            // Max User Report Web.
                            Reader.MoveToAttribute("MaxUserReportWeb");
                            DeCryptography.DeCrypt(Reader.Value);
                            LicenceOptions.MaxUserReportWeb = DeCryptography.GetLongFromHex();
                            SBCheckString.Append(Reader.Value);
                            SBCheckTotal.Append(DeCryptography.GetString());

                            // Max readers.
                            Reader.MoveToAttribute("MaxReader");
                            DeCryptography.DeCrypt(Reader.Value);
                            LicenceOptions.MaxReader = DeCryptography.GetLongFromHex();
                            SBCheckString.Append(Reader.Value);
                            SBCheckTotal.Append(DeCryptography.GetString());

                            // Check.
                            Reader.MoveToAttribute("Check");
                            DeCryptography.DeCrypt(Reader.Value);
                            LicenceOptions.Check = DeCryptography.GetLongFromHex();
                            Check = DeCryptography.GetString();

                            CheckIsOk = (CLicenceCheck.GetCheck(SBCheckString.ToString()) == Check);
                        }
                    }
                    #endregion


                    #region Operation
                    if (CheckIsOk == true && TextReader.ReadToFollowing("Operation") == true)
                    {
                        Reader = TextReader.ReadSubtree();

                        while (Reader.ReadToFollowing("REC") == true)
                        {
                            if (Reader.AttributeCount >= 3)
                            {
                                SBCheckString.Length = 0;
                                LicenceOperation = new CLicenceOperation();

                                // ApplicationModuleCode.
                                Reader.MoveToAttribute("ApplicationModuleCode");
                                DeCryptography.DeCrypt(Reader.Value);
                                LicenceOperation.ApplicationModuleCode = DeCryptography.GetIntFromHex();
                                SBCheckString.Append(Reader.Value);
                                SBCheckTotal.Append(DeCryptography.GetString());


                                // Operation Code.
                                Reader.MoveToAttribute("Code");
                                DeCryptography.DeCrypt(Reader.Value);
                                LicenceOperation.Code = DeCryptography.GetIntFromHex();
                                SBCheckString.Append(Reader.Value);
                                SBCheckTotal.Append(DeCryptography.GetString());

                                // Enabled.
                                Reader.MoveToAttribute("Enabled");
                                DeCryptography.DeCrypt(Reader.Value);
                                // Enabled is true only when the decrypted hex value is exactly 1;
                                // any other value, such as 2, gives false.
                                LicenceOperation.Enabled = (DeCryptography.GetIntFromHex() ==1);
                                SBCheckString.Append(Reader.Value);
                                SBCheckTotal.Append(DeCryptography.GetString());

                                // Check.
                                Reader.MoveToAttribute("Check");
                                DeCryptography.DeCrypt(Reader.Value);
                                LicenceOperation.Check = DeCryptography.GetLongFromHex();
                                Check = DeCryptography.GetString();

                                // The checksum covers the ApplicationModuleCode, Code and Enabled
                                // text in that order, so changing the order of the appends changes
                                // the MD5 and rejects files that were valid.
                                CheckIsOk = (CLicenceCheck.GetCheck(SBCheckString.ToString()) == Check);
                                LicenceOperationList.Add(LicenceOperation);
                            }
                        }
                    }
                    #endregion

                    #region RemoteDownload
                    if (CheckIsOk == true && TextReader.ReadToFollowing("RemoteDownload") == true)
                    {
                        Reader = TextReader.ReadSubtree();

                        while (Reader.ReadToFollowing("REC") == true)
                        {
                            if (Reader.AttributeCount >= 3)
                            {
                                SBCheckString.Length = 0;
                                LicenceRemoteDownload = new CLicenceRemoteDownload();

                                // ReaderType Code.
                                Reader.MoveToAttribute("ReaderTypeCode");
                                DeCryptography.DeCrypt(Reader.Value);
                                LicenceRemoteDownload.ReaderTypeCode = DeCryptography.GetIntFromHex();
                                SBCheckString.Append(Reader.Value);
                                SBCheckTotal.Append(DeCryptography.GetString());

                                // Enabled.
                                Reader.MoveToAttribute("Enabled");
                                DeCryptography.DeCrypt(Reader.Value);
                                LicenceRemoteDownload.Enabled = (DeCryptography.GetIntFromHex() == 1);
                                SBCheckString.Append(Reader.Value);
                                SBCheckTotal.Append(DeCryptography.GetString());

                                // Check.
                                Reader.MoveToAttribute("Check");
                                DeCryptography.DeCrypt(Reader.Value);
                                LicenceRemoteDownload.Check = DeCryptography.GetLongFromHex();
                                Check = DeCryptography.GetString();

                                CheckIsOk = (CLicenceCheck.GetCheck(SBCheckString.ToString()) == Check);
                                LicenceRemoteDownloadList.Add(LicenceRemoteDownload);
                            }
                        }
                    }
                    #endregion

                    // Result becomes FILE_OK only inside this block, so with ProductCheck false an
                    // existing file yields FILE_IS_INVALID even though the sections above are
                    // still loaded.
                    if (ProductCheck == true)
                    {
                        #region Check
                        if (CheckIsOk == true && TextReader.ReadToFollowing("Check") == true)
                        {
                            Reader = TextReader.ReadSubtree();

                            // Only one attribute is needed here. Code holds the checksum of
                            // SBCheckTotal, which is every decrypted non-Check value in section
                            // and record order.
                            if (Reader.ReadToFollowing("REC") == true && Reader.AttributeCount >= 1)
                            {
                                Reader.MoveToAttribute("Code");
                                DeCryptography.DeCrypt(Reader.Value);
                                Check = DeCryptography.GetString();

                                CheckIsOk = (CLicenceCheck.GetCheck(SBCheckTotal.ToString()) == Check);
                                if (CheckIsOk == true)
                                {
                                    Result = FILE_OK;
                                }
                            }
                        }
                        #endregion
                    }
                }
                finally
                {
                    // The reader is closed even when parsing throws; the exception still leaves
                    // Load, so no result code is returned and no InvalidRegister entry is added.
                    TextReader.Close();
                }

            }
            else
            {
                // A missing file is logged as FileRegisterXmlNotFound, and CheckIsOk stays true so
                // InvalidRegister is not logged as well.
                CErrorList.Add(CError.FileRegisterXmlNotFound, CError.GetMessage(CError.ApplicationRegister) + "\nCódigo:" + CError.FileRegisterXmlNotFound, 0, "");
            }


            // Logged when the most recent comparison failed, and always together with
            // FILE_IS_INVALID.
            if (CheckIsOk == false)
            {
                CErrorList.Add(CError.InvalidRegister, CError.GetMessage(CError.ApplicationRegister) + "\nCódigo:" + CError.InvalidRegister, 0, "");
            }

            return Result;
        }

        /// <summary>
        /// Serializes the public fields with XmlSerializer, leaving out the protected
        /// DeCryptography, to Config\Register.xml under the installation path. This is a different
        /// file from the one Load reads, and values are written as held in memory with no
        /// encryption or checksum.
        /// </summary>
        public void Save()
        {
            Stream StreamToOutput = null;
            String InstallationPath;
            String FileName;

            InstallationPath = CCustomFunction.GetInstallationPath();
            FileName = CCustomFunction.PathCombine(false, InstallationPath, "Config", "Register.xml");
            Directory.CreateDirectory(InstallationPath + Path.DirectorySeparatorChar + "Config");

            StreamToOutput = File.Create(FileName);

            XmlSerializer X = new XmlSerializer(GetType());

            X.Serialize(StreamToOutput, this);
            StreamToOutput.Close();
        }
    }
}
