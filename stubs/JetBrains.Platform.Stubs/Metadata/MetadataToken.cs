// Replacement for the vendor's metadata token (namespace JetBrains.Metadata.Access): a table number in the
// high byte and a row number in the low three bytes.
namespace JetBrains.Metadata.Access
{
  public readonly struct MetadataToken
  {
    public MetadataToken(uint value)
    {
      Value = value;
    }

    public uint Value { get; }

    public uint Table => Value >> 24;

    public int Rid => (int) (Value & 0x00FFFFFF);

    public override string ToString() => $"0x{Value:X8}";
  }
}
