/*
 * Numbers the command kinds and reported states, each starting at 1 and counting up, so inserting
 * or reordering members shifts every later value.
 */
using System.IO.Ports;
using System.Security.Cryptography;

namespace WebSocket.Json
{
    public enum JSON_COMMAND
    {
	    /// <summary>
	    /// Commands run 1 to 7, ending at GET_SW_VERSION.
	    /// </summary>
	    SET_INTERFACE = 1, 
        START_READ_IDENTIFIER,
        START_READER_INFO,
        START_DOWNLOAD,
        STOP_INTERFACE, 
        STATE, 
        GET_SW_VERSION
    }

    public enum STATE
    {
	    /// <summary>
	    /// States run 1 to 19, ending at READER_INFO.
	    /// </summary>
	    START_COMMUNICATION = 1,
	    COULD_NOT_START_COMMUNICATION_INTERFACE,
	    TRYING_HANDSHAKE,
	    FINALIZED_COMMUNICATION,
	    RECEIVING_DATA_SERVER,
	    SENDING_DATA_READER,
	    SENDING_DATA_SERVER,
	    CONNECTED_TO_SERVER,
	    COULD_NOT_CONNECT_SERVER,
        CONNECTING_SERVER,
        END_COMMUNICATION_DOWNLOAD_OK,
	    INTERRUPTED_DOWNLOAD_SERVER_NOT_RESPOND,
        PROBLEMS_LOCAL_COMMUNICATION,
        FAILURE_DOWNLOAD,
        HANDSHAKE_CONFIRMED,
        WAITING_READ_IDENTIFIER,
        IDENTIFIER_READ,
        READER_OUT_INTERFACE,
        READER_INFO
    }
}
