/// <summary>
/// Compiled by mcs for the symbol-reader tests, which assert its lines, columns and scopes.
/// </summary>
public static class Sample
{
  public static int Sum(int[] values)
  {
    var total = 0; // first statement
    foreach (var value in values)
    {
      var doubled = value * 2;
      total += doubled;
    }
    return total;
  }
}
