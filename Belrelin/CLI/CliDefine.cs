/*
 * Shared definitions for the command-line layer. Command handlers take the argument strings and a
 * by-ref error message, and return a CommandStatus. The file also defines RF mode values and the
 * contract for validating and converting script parameters.
 */
using Belrelin.Lib;

namespace Belrelin.CLI
{
	public enum CliCmdStatus
	{
		Active,
		Deprecated,
		Obsolete
	}

	public delegate CommandStatus Command(string[] args, ref string err_msg);

	public enum CommandStatus
	{
		Success,
		InvalidParameter,
		InvalidScriptParameter,
		Fail,
		UnknownCommand,
		DeviceNotFound,
		AgNotFound,
		FileNotFound,
		FileExist,
		FileCreateFail,
		ScriptNotFound
	}

	internal interface ICliUsesUnspecifiedRole
	{
		ushort dev_id { set; }
		ATM_BOARD_TYPE board_type { set; }
		ATM_ROLE role { set; }
	}

	public enum RF_MODE
	{
		TX, CTX, RX, RSSI, END
	}

	public interface ScriptParamConverter
	{
		bool is_valid(string input);
		object Convert(string input);
	}
}
