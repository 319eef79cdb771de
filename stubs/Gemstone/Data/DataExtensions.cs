// Stand-in for the Gemstone library (not served by any registry): the namespace the models import.
namespace Gemstone.Data.DataExtensions;

/// <summary>
/// The namespace the models import: nothing in it is called, the class only gives the namespace a member.
/// </summary>
public static class DataExtensions;
