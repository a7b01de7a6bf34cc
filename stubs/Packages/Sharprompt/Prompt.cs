// Stand-in for the Sharprompt package (not served by the registries here). It reads the answers
// line by line from standard input, so a run can be typed or scripted: choices are numbered, an
// empty line takes the default, and closed input ends the prompt with an exception.
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Reflection;

namespace Sharprompt;

/// <summary>
/// Console prompts answered from standard input
/// </summary>
public static class Prompt
{
    /// <summary>
    /// Symbols written before a question and after its answer
    /// </summary>
    public static PromptSymbols Symbols { get; } = new();

    /// <summary>
    /// Ask a yes/no question; an empty line takes the default
    /// </summary>
    public static bool Confirm(string message, bool? defaultValue = null)
    {
        var hint = defaultValue switch { true => "(Y/n)", false => "(y/N)", _ => "(y/n)" };
        while (true)
        {
            var answer = Ask($"{message} {hint}").ToLowerInvariant();
            bool? value = answer.Length == 0 ? defaultValue : answer is "y" or "yes" ? true : answer is "n" or "no" ? false : null;
            if (value.HasValue) return Done(value.Value, value.Value ? "Yes" : "No");
        }
    }

    /// <summary>
    /// Ask for a value of type <typeparamref name="T"/>; an empty line takes the default
    /// </summary>
    public static T Input<T>(string message, object? defaultValue = null, string? placeholder = null,
        IEnumerable<Func<object?, ValidationResult?>>? validators = null)
    {
        var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
        var hint = defaultValue is not null ? $" [{defaultValue}]" : placeholder is not null ? $" ({placeholder})" : "";
        while (true)
        {
            var answer = Ask(message + hint);
            object? value;
            try
            {
                value = answer.Length == 0
                    ? defaultValue is null || type.IsInstanceOfType(defaultValue) ? defaultValue : Convert(type, defaultValue.ToString()!)
                    : Convert(type, answer);
            }
            catch (Exception)
            {
                Console.WriteLine($"'{answer}' is not a valid {type.Name}");
                continue;
            }

            if (value is null && typeof(T).IsValueType && Nullable.GetUnderlyingType(typeof(T)) is null)
            {
                Console.WriteLine("A value is required");
                continue;
            }

            var error = validators?.Select(validator => validator(value)).FirstOrDefault(result => result != ValidationResult.Success && result is not null);
            if (error is not null)
            {
                Console.WriteLine(error.ErrorMessage);
                continue;
            }

            return Done((T)value!);
        }
    }

    /// <summary>
    /// Choose one of the members of an enum
    /// </summary>
    public static T Select<T>(string message, object? defaultValue = null) where T : notnull
    {
        return Select<T>(options =>
        {
            options.Message = message;
            options.Items = typeof(T).IsEnum ? Enum.GetValues(typeof(T)).Cast<T>() : Array.Empty<T>();
            options.DefaultValue = defaultValue;
        });
    }

    /// <summary>
    /// Choose one of the given items
    /// </summary>
    public static T Select<T>(Action<SelectOptions<T>> configure) where T : notnull
    {
        var options = new SelectOptions<T>();
        configure(options);
        var items = options.Items.ToArray();
        var text = options.TextSelector ?? (item => DisplayName(item));
        for (var index = 0; index < items.Length; index++)
            Console.WriteLine($"  {index + 1}) {text(items[index])}");

        var defaultIndex = options.DefaultValue is null ? -1 : Array.FindIndex(items, item => Equals(item, options.DefaultValue));
        while (true)
        {
            var answer = Ask(options.Message + (defaultIndex >= 0 ? $" [{defaultIndex + 1}]" : ""));
            var chosen = answer.Length == 0 ? defaultIndex : int.TryParse(answer, out var choice) ? choice - 1 : -1;
            if (chosen >= 0 && chosen < items.Length) return Done(items[chosen], text(items[chosen]));
            Console.WriteLine($"Type a number from 1 to {items.Length}");
        }
    }

    /// <summary>
    /// Ask for every public settable property of the model, its current value being the default and
    /// its validation attributes checking the answer
    /// </summary>
    public static T Bind<T>(T model) where T : notnull
    {
        foreach (var property in model.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanWrite && p.CanRead))
        {
            var name = property.GetCustomAttribute<DisplayAttribute>()?.GetName() ?? property.Name;
            var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
            var current = property.GetValue(model);
            var validators = property.GetCustomAttributes<ValidationAttribute>()
                .Select(attribute => (Func<object?, ValidationResult?>)(value =>
                    attribute.GetValidationResult(value, new ValidationContext(model) { MemberName = property.Name, DisplayName = name })))
                .ToArray();
            object? value = type == typeof(bool)
                ? Confirm(name, current as bool?)
                : type.IsEnum
                    ? typeof(Prompt).GetMethod(nameof(Select), new[] { typeof(string), typeof(object) })!.MakeGenericMethod(type).Invoke(null, new[] { name, current })
                    : typeof(Prompt).GetMethod(nameof(Input))!.MakeGenericMethod(property.PropertyType).Invoke(null, new object?[] { name, current, null, validators });
            property.SetValue(model, value);
        }

        return model;
    }

    private static object? Convert(Type type, string text)
    {
        if (type == typeof(string)) return text;
        if (type.IsEnum) return Enum.Parse(type, text, true);
        return TypeDescriptor.GetConverter(type).ConvertFromInvariantString(text);
    }

    private static string DisplayName(object item)
    {
        var member = item.GetType().IsEnum ? item.GetType().GetField(item.ToString()!) : null;
        return member?.GetCustomAttribute<DisplayAttribute>()?.GetName() ?? item.ToString()!;
    }

    private static string Ask(string message)
    {
        Console.Write($"{Symbols.Prompt.Value} {message}: ");
        Console.Out.Flush();
        var line = Console.In.ReadLine() ?? throw new InvalidOperationException("Standard input has been closed while a prompt was waiting");
        Console.WriteLine();
        return line.Trim();
    }

    private static T Done<T>(T value, string? shown = null)
    {
        Console.WriteLine($"{Symbols.Done.Value} {shown ?? value?.ToString()}");
        return value;
    }
}

/// <summary>
/// Options of a selection
/// </summary>
public class SelectOptions<T>
{
    public string Message { get; set; } = string.Empty;
    public IEnumerable<T> Items { get; set; } = Array.Empty<T>();
    public Func<T, string>? TextSelector { get; set; }
    public object? DefaultValue { get; set; }
}

/// <summary>
/// The symbols used by the prompts
/// </summary>
public class PromptSymbols
{
    public Symbol Prompt { get; set; } = new("?", "?");
    public Symbol Done { get; set; } = new("✔", "V");
}

/// <summary>
/// A symbol, with the text used where the console cannot show it
/// </summary>
public class Symbol
{
    public Symbol(string value, string fallbackValue)
    {
        Value = value;
        FallbackValue = fallbackValue;
    }

    public string Value { get; }
    public string FallbackValue { get; }
}

/// <summary>
/// Validators for <see cref="Prompt.Input{T}"/>
/// </summary>
public static class Validators
{
    /// <summary>
    /// Refuses a missing or empty value
    /// </summary>
    public static Func<object?, ValidationResult?> Required(string errorMessage = "Value is required")
        => value => value is null || value is string text && string.IsNullOrWhiteSpace(text)
            ? new ValidationResult(errorMessage)
            : ValidationResult.Success;
}
