// Stand-in for the product's licence machinery (the obfuscated helpers cj1, mh5, r44, vx4, fk that CheckActivation calls). It answers
// "not activated" and always refuses: there is no key, no trial date and no activation server; no setting or date changes that.
using System;

/// <summary>The activation status text; there is no activation, so no text.</summary>
public partial class cj1
{
    public string b() => null;
}

/// <summary>The stored activation and trial state: not activated, no trial date, and none is ever stored.</summary>
public static partial class mh5
{
    public static bool k => false;

    public static bool b() => false;

    public static DateTime i() => DateTime.MinValue;

    public static void a(DateTime expiry)
    {
    }
}

/// <summary>A condition that would skip the check; it never holds.</summary>
public partial class r44
{
    public static readonly r44 c = new r44();

    public bool a() => false;
}

/// <summary>The activation server: unreachable, so it grants nothing.</summary>
public partial class vx4
{
    public static readonly vx4 f = new vx4();

    public bool h() => false;

    public void j(out string message, out int days, object context)
    {
        message = null;
        days = 0;
    }

    public void s(object context)
    {
    }
}

/// <summary>Shows an activation message; there is no IDE to show it in, so it goes to the error stream.</summary>
public static partial class fk
{
    public static void a(string message) => Console.Error.WriteLine(message);
}
