// Plays the VB6 host's part, as there is no VB6 or COM here: it creates the driver as
// CreateObject("MQTT_VB6_Driver.MQTT") would and, for each line of standard input, calls the
// member of _MQTT that the line names, as VB6's CallByName does.
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using MQTT_VB6_Driver;

_MQTT driver = new MQTT();
string line;
while ((line = Console.ReadLine()) != null)
{
    string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0)
    {
        continue;
    }
    try
    {
        MethodInfo method = typeof(_MQTT).GetMethod(words[0]) ?? throw new MissingMethodException("_MQTT", words[0]);
        ParameterInfo[] parameters = method.GetParameters();
        // A missing argument is null, as an empty ref variable of the caller's would be.
        object[] arguments = parameters.Select((p, i) => Convert.ChangeType(
            i + 1 < words.Length ? Regex.Unescape(words[i + 1]) : null,
            p.ParameterType.IsByRef ? p.ParameterType.GetElementType() : p.ParameterType,
            CultureInfo.InvariantCulture)).ToArray();
        object result = method.Invoke(driver, arguments);
        if (method.ReturnType != typeof(void))
        {
            Console.WriteLine(Show(result));
        }
        foreach (ParameterInfo p in parameters.Where(p => p.ParameterType.IsByRef))
        {
            Console.WriteLine(p.Name + " = " + Show(arguments[p.Position]));
        }
    }
    catch (Exception e)
    {
        Exception error = e is TargetInvocationException ? e.InnerException : e;
        Console.WriteLine(error.GetType().FullName + ": " + error.Message);
    }
}

static string Show(object value) => Regex.Replace(Convert.ToString(value, CultureInfo.InvariantCulture) ?? "",
    "[\x00-\x1f]", m => $"\\x{(int)m.Value[0]:X2}");
