using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;
using Alrora;

// Appelle Commands.Run comme Program.Handle, avec des arguments en JSON.
static class T
{
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
    public static object Run(string cmd, string args = "{}")
    {
        return Commands.Run(cmd, new Args((Dictionary<string, object>)Json.DeserializeObject(args)));
    }
    public static Dictionary<string, object> D(object o) { return (Dictionary<string, object>)o; }
    public static string S(object o) { return Json.Serialize(o); }
    // Fichier de réglage d'un stand-in, propre au test
    public static string File(string env, string text)
    {
        string p = Path.GetTempFileName();
        System.IO.File.WriteAllText(p, text);
        Environment.SetEnvironmentVariable(env, p);
        return p;
    }
}
