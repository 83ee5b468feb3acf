/*
 * The filters an object query can add; handed to the caller's filter lambda.
 */
namespace JetBrains.dotMemoryUnit.Client.Interface
{
  public class ObjectProperty : PropertyBase
  {
    public static readonly ObjectProperty Instance = new ObjectProperty();

    private ObjectProperty()
    {
    }
  }
}
