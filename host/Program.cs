// The host's part: one SQLStorage.Storage; each input line "MethodName [JSON array of arguments]"
// calls that public method and prints its result as JSON, or the error it answers with.
using System;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Host
{
    public static class Program
    {
        public static void Main()
        {
            var storage = new SQLStorage.Storage();
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (line.Trim().Length > 0)
                    Console.WriteLine(Call(storage, line.Trim()));
            }
        }

        /// <summary>
        /// Splits the line at its first space: the first part is the name of a public instance
        /// method, and the rest is parsed as a JSON array of positional arguments. The first
        /// overload is chosen whose parameters can hold all the arguments and whose remaining
        /// parameters are all optional. For example, "IndexExists [\"abc\"]" binds index to "abc".
        /// </summary>
        public static string Call(object target, string line)
        {
            try
            {
                int space = line.IndexOf(' ');
                string name = space < 0 ? line : line.Substring(0, space);
                JArray args = space < 0 ? new JArray() : JArray.Parse(line.Substring(space + 1));
                var method = target.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
                    .Where(m => m.Name == name)
                    .FirstOrDefault(m => m.GetParameters().Length >= args.Count
                        && m.GetParameters().Skip(args.Count).All(p => p.IsOptional));
                if (method == null)
                    return JsonConvert.SerializeObject(new { error = "", message = "No method " + name + " takes " + args.Count + " arguments" });
                var parameters = method.GetParameters();
                // Each JSON value is converted to its parameter's type. Positions the caller
                // omitted take the parameter's declared default value.
                object[] values = parameters.Select((p, i) => i < args.Count ? args[i].ToObject(p.ParameterType) : p.DefaultValue).ToArray();
                object result = method.Invoke(target, values);
                // Void methods print the literal null, so each input line still gets one output
                // line.
                return method.ReturnType == typeof(void) ? "null" : JsonConvert.SerializeObject(result);
            }
            catch (TargetInvocationException ex)
            {
                // Reflection wraps exceptions thrown by the called method. Unwrapping them lets
                // the real message, and the CodeError of an ExceptionDSL, reach the output.
                var error = ex.InnerException;
                string code = error is DSLCommon.ExceptionDSL dsl ? dsl.CodeError : "";
                return JsonConvert.SerializeObject(new { error = code, message = error.Message });
            }
            catch (Exception ex)
            {
                // Parse and binding errors, and any other error, are reported with an empty error
                // code.
                return JsonConvert.SerializeObject(new { error = "", message = ex.Message });
            }
        }
    }
}
