namespace Randmenue;

internal static partial class SelfTests
{
}
