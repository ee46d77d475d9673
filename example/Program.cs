// The example start: does the installer's part and no more. It loads a custom-action assembly,
// calls one of its public static methods by name with the command-line arguments converted to the
// parameter types (String, Int32, an enum by name), on an STA thread so that dialogs open, and
// prints what the method returns.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;

static class CustomActionHost
{
    static int Main(string[] args)
    {
        if (args.Length < 2)
        {
            Console.Error.WriteLine("usage: CustomActionHost.exe ASSEMBLY.dll METHOD [ARGUMENT...]");
            return 2;
        }

        var assembly = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, args[0]));
        var method = assembly.GetExportedTypes()
            .SelectMany(type => type.GetMethods(BindingFlags.Public | BindingFlags.Static))
            .First(candidate => candidate.Name == args[1] && candidate.GetParameters().Length == args.Length - 2);
        var values = method.GetParameters()
            .Select((parameter, i) => parameter.ParameterType.IsEnum
                ? Enum.Parse(parameter.ParameterType, args[i + 2])
                : Convert.ChangeType(args[i + 2], parameter.ParameterType, CultureInfo.InvariantCulture))
            .ToArray();

        object result = null;
        Exception failure = null;
        var thread = new Thread(() =>
        {
            try { result = method.Invoke(null, values); }
            catch (TargetInvocationException error) { failure = error.InnerException; }
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join();

        if (failure != null)
        {
            Console.Error.WriteLine(failure);
            return 1;
        }
        if (method.ReturnType != typeof(void))
            Console.WriteLine(result);
        return 0;
    }
}
