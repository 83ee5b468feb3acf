/*
 * The filters a traffic query can add; handed to the caller's filter lambda.
 */
namespace JetBrains.dotMemoryUnit.Client.Interface
{
  public class TrafficProperty : PropertyBase
  {
    public static readonly TrafficProperty Instance = new TrafficProperty();

    private TrafficProperty()
    {
    }
  }
}
