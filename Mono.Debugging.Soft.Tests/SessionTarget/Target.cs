/*
 * Debuggee for the session tests: it calls Twice three times (sum 0+2+4 = 6), runs and joins a
 * worker thread, prints the sum, throws and catches an exception, and returns exit code 7.
 */
using System;
using System.Threading;

namespace Target
{
  public static class Program
  {
    static int Twice(int x)
    {
      return x * 2; // @twice
    }

    static void Work()
    {
      Console.WriteLine("worker"); // @worker
    }

    public static int Main()
    {
      var sum = 0;
      for (var i = 0; i < 3; i++)
        sum += Twice(i);
      var worker = new Thread(Work);
      worker.Start();
      worker.Join();
      Console.WriteLine(sum); // @joined
      try
      {
        throw new InvalidOperationException("thrown"); // @throw
      }
      catch (InvalidOperationException)
      {
      }
      return 7;
    }
    // @nocode
  }
}
