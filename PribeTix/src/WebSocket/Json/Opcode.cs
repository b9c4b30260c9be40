namespace WebSocket.Json
{
    /// <summary>
    /// Values are the 4-bit WebSocket frame opcodes; 0x08 and above are control frames, and the
    /// reserved values have no defined meaning.
    /// </summary>
    public enum Opcode : byte
	{
		ContinuationFrame   = 0x00, // 0b0000,
		TextFrame           = 0x01, // 0b0001,
		BinaryFrame         = 0x02, // 0b0010,
		Reserved_03         = 0x03, // 0b0011,
		Reserved_04         = 0x04, // 0b0100,
		Reserved_05         = 0x05, // 0b0101,
		Reserved_06         = 0x06, // 0b0110,
		Reserved_07         = 0x07, // 0b0111,
		ConnectionClose     = 0x08, // 0b1000,
		Ping                = 0x09, // 0b1001,
		Pong                = 0x0A, // 0b1010,
		Reserved_0B         = 0x0B, // 0b1011,
		Reserved_0C         = 0x0C, // 0b1100,
		Reserved_0D         = 0x0D, // 0b1101,
		Reserved_0E         = 0x0E, // 0b1110,
		Reserved_0F         = 0x0F  // 0b1111
    }
}
