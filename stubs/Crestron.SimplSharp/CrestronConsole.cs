// Stand-in for the Crestron SDK (Crestron.SimplSharp): the control system's console.
using System;
using System.Collections.Generic;

namespace Crestron.SimplSharp
{
  public static class CrestronConsole
  {
    //* replies of the control system's console by command, set by the host (the example or a test)
    public static Dictionary<string, string> Replies = new Dictionary<string, string>();

    public static void PrintLine(string message)
    {
      Console.WriteLine(message);
    }

    public static bool SendControlSystemCommand(string command, ref string response)
    {
      string b;
      bool found = Replies.TryGetValue(command, out b);
      response = found ? b : string.Empty;
      return found;
    }
  }
}
