// The example: a console program that drives CaldafenMatchSDK one typed line at a time
// ("Connect Alice", "CreateLobby Room secret 4", "JoinLobby <lobby> secret") and prints every event on one line.
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;
using System.Threading;
using Caldafen.PCSDK.NET.Matchmaking;

/// <summary>
/// Turns typed console lines into reflective calls on CaldafenMatchSDK's public static methods and
/// property accessors, and prints their results and every callback. A background thread queues
/// input lines, and the main loop takes them one at a time. After each wait or command, the loop
/// calls RunCallback, so the delegates installed by Listen print on the main thread. UnInitialize
/// runs after input ends and the queue is empty.
/// </summary>
public static class Example
{
	// Sets every Event… of CaldafenMatchSDK.Callback to hand its name and arguments to the handler.
	static public void Listen(Action<string, object[]> handler)
	{
		foreach (FieldInfo field in typeof(ElnoNoCallback).GetFields())
		{
			// One parameter per Invoke parameter gives the lambda the delegate's exact signature.
			ParameterExpression[] args = field.FieldType.GetMethod("Invoke").GetParameters().Select(p => Expression.Parameter(p.ParameterType)).ToArray();
			// Convert boxes value-type arguments so they fit the object array.
			Expression call = Expression.Invoke(Expression.Constant(handler), Expression.Constant(field.Name),
				Expression.NewArrayInit(typeof(object), args.Select(a => Expression.Convert(a, typeof(object)))));
			field.SetValue(CaldafenMatchSDK.Callback, Expression.Lambda(field.FieldType, call, args).Compile());
		}
	}

	// Runs one line as the public call of CaldafenMatchSDK that it names; returns what the call returns.
	static object Run(string line)
	{
		string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
		// With no arguments, this matches a zero-parameter method or a property getter; otherwise
		// it needs a method or setter with as many parameters as arguments. If nothing matches,
		// First throws, and Main reports the error.
		MethodInfo method = typeof(CaldafenMatchSDK).GetMethods(BindingFlags.Public | BindingFlags.Static).First(m =>
			(m.Name == words[0] || m.Name == (words.Length == 1 ? "get_" : "set_") + words[0]) && m.GetParameters().Length == words.Length - 1);
		return method.Invoke(null, method.GetParameters().Select((p, i) => Argument(words[i + 1], p.ParameterType)).ToArray());
	}

	static object Argument(string text, Type type)
	{
		// Two typed quote characters stand for an empty string, because the split drops empty
		// words.
		if (text == "\"\"")
			text = "";
		// For example, "a=1,b" gives two entries, the second with value "".
		if (type == typeof(ElnoNoMetadata[]))
			return text.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(kv => kv.Split('=', 2)).Select(kv => new ElnoNoMetadata(kv[0], kv.Length > 1 ? kv[1] : "")).ToArray();
		if (type == typeof(byte[]))
			return Encoding.UTF8.GetBytes(text);
		return type.IsEnum ? Enum.Parse(type, text) : Convert.ChangeType(text, type);
	}

	static string Show(object value)
	{
		// Null returns null, and an empty string prints as two quotes, matching Argument.
		if (value is string || value == null)
			return value as string == "" ? "\"\"" : value as string;
		if (value is byte[] bytes)
			return Encoding.UTF8.GetString(bytes);
		if (value is ElnoNoMetadata meta)
			return meta.key + "=" + meta.value;
		if (value is Array array)
			return "[" + string.Join(",", array.Cast<object>().Select(Show)) + "]";
		Type type = value.GetType();
		if (type.IsPrimitive || type.IsEnum)
			return value.ToString();
		return "{" + string.Join(" ", type.GetFields().Select(f => f.Name + "=" + Show(f.GetValue(value)))) + "}";
	}

	static void Main()
	{
		var lines = new BlockingCollection<string>();
		new Thread(() => { for (string l; (l = Console.ReadLine()) != null;) lines.Add(l); lines.CompleteAdding(); }) { IsBackground = true }.Start();
		// The first callback argument is cast to ElnoNoError. Trim removes only the braces at the
		// ends of the joined text.
		Listen((name, args) => Console.WriteLine(name + " " + ((ElnoNoError)args[0]).result + " " + string.Join(" ", args.Skip(1).Select(Show)).Trim('{', '}')));
		Console.WriteLine("Initialize " + CaldafenMatchSDK.Initialize());
		while (!lines.IsCompleted)
		{
			// The 20 ms timeout keeps RunCallback pumping while no input arrives.
			if (lines.TryTake(out string line, 20) && line.Trim() != "")
			{
				try {
					object result = Run(line);
					if (result != null)
						Console.WriteLine(line + ": " + Show(result));
				}
				catch (Exception e) {
					// Reflection wraps exceptions from the invoked call, so the inner message is
					// shown.
					Console.WriteLine(line + ": error " + (e.InnerException ?? e).Message);
				}
			}
			CaldafenMatchSDK.RunCallback();
		}
		CaldafenMatchSDK.UnInitialize();
	}
}
