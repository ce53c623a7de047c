/// <summary>
/// Empty class with no fields, methods or state.
/// </summary>
class CGlobals
{
}
