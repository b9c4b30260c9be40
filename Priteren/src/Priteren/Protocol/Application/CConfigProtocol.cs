using System;

using Priteren.Common;
using Priteren.Common.CRC;
using Priteren.Common.Structs;
using Priteren.Firmware;


namespace Priteren.Protocol.Application
{
    /// <summary>
    /// This class implements a configuration protocol that can be used to create a download and/or update server.
    /// </summary>
    /// 
    [Obsolete]
    public class CConfigProtocol : CBaseProtocol
    {
        #region protocol constant
        private const byte _PROTOCOL_VERSION = 0x01;  // _PROTOCOL_VERSION version 0x01
        #endregion

        #region Public  Events and Delegates
        /// <summary>
        /// Server event Delegate that must be defined in the server application so to define how the configuration data will be returned.
        /// </summary>
        public delegate IniHandler.IniStructure OnGetConfigDelegate();

        /// <summary>
        /// Server side: returns the value for a category and key; its result becomes the response
        /// payload.
        /// </summary>
        public delegate string OnGetValueDelegate(string CategoryName, string Key);
        /// <summary>
        /// Server event Delegate that must be defined in the server aplication so the configuration can be processed.
        /// </summary>
        /// <param name="config"></param>
        /// <returns></returns>
        public delegate _ConfigProtocolStatus OnSetConfigDelegate(IniHandler.IniStructure config);

        public delegate _ConfigProtocolStatus OnSetValueDelegate(string CategoryName, string Key, string Value);

        /// <summary>
        /// Server side only: any null handler makes the matching request answer errInvalidHandle.
        /// </summary>
        public OnGetConfigDelegate OnGetConfig;
        public OnSetConfigDelegate OnSetConfig;
        public OnSetValueDelegate OnSetValue;
        public OnGetValueDelegate OnGetValue;
        #endregion

        #region class constructor and Properties
        public CConfigProtocol()
            : base()
        {
            ProtocolType = _ProtocolType.Configuration;
            ProtocolVersion = _PROTOCOL_VERSION;
        }

        #endregion

        #region overrided base methods
        public new _ConfigProtocolCommand Command { get { return (_ConfigProtocolCommand)base.Command; } set { base.Command = (UInt16)value; } }
        public void Empty(_ConfigProtocolStatus responseStatus) { base.Empty((byte)responseStatus); }
        public new _ConfigProtocolStatus GetResponseStatus() { return (_ConfigProtocolStatus)base.GetResponseStatus(); }
        public bool SendRequest(_ConfigProtocolCommand command) { return base.SendRequest((ushort)command); }
        #endregion

        #region Client Protocol Handlers
        /// <summary>
        /// Sends a configuration file to the server.
        /// </summary>
        /// <param name="config">An IniHandler.IniStructure object.</param>
        /// <returns>Returns true when successfull else otherwise.</returns>
        public bool SetConfig(IniHandler.IniStructure config)
        {
            // The whole configuration goes out as one SetConfig request per key, followed by an
            // empty terminator.
            return SendConfig(config, false);
        }
        /// <summary>
        /// Gets the entire configuration file from the server.
        /// </summary>
        /// <returns>Returns an IniHandler.IniStructure object when the request was sent else null.</returns>
        public IniHandler.IniStructure GetConfig()
        {
            Empty();
            // Returns null only when the request could not be sent; a failed stream gives an empty
            // structure instead.
            return SendRequest(_ConfigProtocolCommand.ConfigRequest) ? ReceiveConfig(false) : null;
        }
        /// <summary>
        /// Gets an specified value from the configuration of the server.
        /// </summary>
        /// <param name="categoryName">Category name.</param>
        /// <param name="key">Key name.</param>
        /// <returns>Returns the requested value when successfull else otherwise.</returns>
        public string GetValue(string categoryName, string key)
        {
            string result = null;

            Empty();
            ((IDataBuffer)this).AddData(categoryName);
            ((IDataBuffer)this).AddData(key);
            // The value is read only after an OK status, so any failure returns null.
            if (SendRequest(_ConfigProtocolCommand.GetValue) && GetResponseStatus() == _ConfigProtocolStatus.OK) result = ((IDataBuffer)this).GetNextString();
            return result;
        }
        /// <summary>
        /// Sets a value in the configuration of the server.
        /// </summary>
        /// <param name="categoryName">Category name.</param>
        /// <param name="key">Key name.</param>
        /// <param name="value">Value to be modifed.</param>
        /// <returns>Returns true when successfull else otherwise.</returns>
        public bool SetValue(string categoryName, string key, string value)
        {
            Empty();
            ((IDataBuffer)this).AddData(categoryName);
            ((IDataBuffer)this).AddData(key);
            ((IDataBuffer)this).AddData(value);
            // Order of category, key and value must match the three reads in
            // ProcessSetValueRequest.
            return SendRequest(_ConfigProtocolCommand.SetValue) && GetResponseStatus() == _ConfigProtocolStatus.OK;
        }
        #endregion

        #region Protocol Encapsulation Handlers
        /// <summary>
        /// With response true this runs on the server and answers each entry; with false it is the
        /// client and sends requests. In both cases the entries end with a frame holding no data.
        /// </summary>
        private bool SendConfig(IniHandler.IniStructure config, bool response)
        {
            bool result = true;

            foreach (string category in config.GetCategories())
            {
                // Stops at the first failed entry or transport error; the terminator is then not
                // sent.
                if (!result || ProtocolStatus != _BaseProtocolStatus.OK) break;

                foreach (string key in config.GetKeys(category))
                {
                    if (!result || ProtocolStatus != _BaseProtocolStatus.OK) break;

                    if (response) Empty(_ConfigProtocolStatus.OK);
                    else Empty();
                    ((IDataBuffer)this).AddData(category);
                    ((IDataBuffer)this).AddData(key);
                    ((IDataBuffer)this).AddData(config.GetValue(category, key));
                    // In client mode each key waits for its own OK before the next one is sent.
                    if (response) SendResponse();
                    else if (SendRequest(_ConfigProtocolCommand.SetConfig)) result = GetResponseStatus() == _ConfigProtocolStatus.OK;
                    else result = false;
                }
            }
            // Send a terminator...
            if (result)
            {
                if (response)
                {
                    Empty(_ConfigProtocolStatus.OK);
                    SendResponse();
                }
                else
                {
                    Empty();
                    // The empty frame is the terminator; ReceiveConfig stops when DataLen is 1 or
                    // less, and the server answers it with its handler's status.
                    result = SendRequest(_ConfigProtocolCommand.SetConfig) && GetResponseStatus() == _ConfigProtocolStatus.OK;
                }
            }

            // A value the server rejected fails it as well as a transport error.
            return result && ProtocolStatus == _BaseProtocolStatus.OK;
        }
        /// <summary>
        /// Reads entries one frame at a time until a frame with payload of one byte or less ends
        /// the stream.
        /// </summary>
        private IniHandler.IniStructure ReceiveConfig(bool response)
        {
            IniHandler.IniStructure result = new IniHandler.IniStructure();
            result.Reset();

            if (ProtocolStatus == _BaseProtocolStatus.OK)
            {
                do
                {
                    // Requests on the server and OK responses on the client carry an entry; other
                    // frames are skipped but the loop still receives the next one.
                    if (MessageType == _MessageType.Request || GetResponseStatus() == _ConfigProtocolStatus.OK)
                    {
                        string category = ((IDataBuffer)this).GetNextString();
                        string key = ((IDataBuffer)this).GetNextString();
                        string value = ((IDataBuffer)this).GetNextString();
                        result.SetValue(category, key, value);
                        if (response)
                        {
                            Empty(_ConfigProtocolStatus.OK);
                            SendResponse();
                        }
                    }
                } while (Receive() && ProtocolStatus == _BaseProtocolStatus.OK && DataLen > 1);

                // A transport error drops everything read so far, so partial configurations are
                // never returned.
                if (ProtocolStatus != _BaseProtocolStatus.OK) result.Reset();
            }

            return result;
        }

        #endregion
        #region Server Protocol Handlers
        /// <summary>
        /// Protocol request and responses handler.
        /// </summary>
        /// <returns></returns>
        public override bool ProcessCommand()
        {
            // CMD and responses are byte flagged...
            switch (Command)
            {
                case _ConfigProtocolCommand.ConfigRequest:
                    ProcessConfigRequest();
                    break;

                case _ConfigProtocolCommand.SetConfig:
                    ProcessSetConfigRequest();
                    break;

                case _ConfigProtocolCommand.GetValue:
                    ProcessGetValueRequest();
                    break;

                case _ConfigProtocolCommand.SetValue:
                    ProcessSetValueRequest();
                    break;

                default:
                    base.ProcessCommand();
                    break;
            }
            return true;
        }
        /// <summary>
        /// Process the get config request. Sends the entire configuration file.
        /// </summary>
        private void ProcessConfigRequest()
        {
            // SendConfig sends its own responses, so unlike the other handlers no SendResponse
            // follows.
            if (OnGetConfig != null) SendConfig(OnGetConfig(), true);
            else
            {
                Empty(_ConfigProtocolStatus.errInvalidHandle);
                SendResponse();
            }
        }
        /// <summary>
        /// Process set config request. Gets the config and confirm the reception.
        /// </summary>
        /// 
        private void ProcessSetConfigRequest()
        {
            // ReceiveConfig acknowledges every entry before the handler's final status is sent.
            if (OnSetConfig != null) Empty(OnSetConfig(ReceiveConfig(true)));
            else Empty(_ConfigProtocolStatus.errInvalidHandle);
            SendResponse();
        }
        /// <summary>
        /// Process the set value request. Gets the value and confirm the reception.
        /// </summary>
        /// 
        private void ProcessSetValueRequest()
        {
                // C# evaluates arguments left to right, so the three reads map to category, key
                // and value in that order.
                if (OnSetValue != null) Empty(OnSetValue(((IDataBuffer)this).GetNextString(), ((IDataBuffer)this).GetNextString(), ((IDataBuffer)this).GetNextString()));
            else Empty(_ConfigProtocolStatus.errInvalidHandle);
            SendResponse();
        }
        /// <summary>
        /// Get the get value request and gets the requested value.
        /// </summary>
        private void ProcessGetValueRequest()
        {
            if (OnGetValue != null)
            {
                string CategoryName = ((IDataBuffer)this).GetNextString();
                string Key = ((IDataBuffer)this).GetNextString();
                // The status must be set before the value is added, because Empty clears the
                // buffer.
                Empty(_ConfigProtocolStatus.OK);
                ((IDataBuffer)this).AddData(OnGetValue(CategoryName, Key));
            }
            else Empty(_ConfigProtocolStatus.errInvalidHandle);
            SendResponse();
        }
        #endregion
    }
}
