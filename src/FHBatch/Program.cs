/*
 * Sets the culture, runs a Worker and returns its result as the exit code; on an exception it
 * prints the message and returns -1.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using FlowHeater.Core;

namespace FlowHeater.Batch
{
  class Program
  {
    [MethodImpl(MethodImplOptions.NoInlining)]
    static int Main(string[] args)
    {
      // This call sits outside the try, so an exception from it is not caught or printed here.
      Config.SetCulture();
      try
      {
        Worker worker = new Worker();
        return worker.DoWork();
      }
      catch (Exception ex)
      {
        if (Console.Error != null)
          Console.Error.WriteLine(ex.Message);
        else
          Console.WriteLine(ex.Message);
        return -1;
      }
    }
  }
}
