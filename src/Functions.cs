using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace TDMSAPI
{
  public static class Functions
  {
    private const string Cyrillic = "абвгдеёжзийклмнопрстуфхцчшщъыьэюя";
    private static readonly string[] Latin = { "a", "b", "v", "g", "d", "e", "e", "zh", "z", "i", "y", "k", "l", "m", "n", "o", "p",
      "r", "s", "t", "u", "f", "kh", "ts", "ch", "sh", "shch", "", "y", "", "e", "yu", "ya" };

    // Cyrillic to Latin, keeping upper and lower case; other characters stay as they are
    public static string Translito(string text)
    {
      var result = new StringBuilder();
      foreach (char c in text)
      {
        int i = Cyrillic.IndexOf(char.ToLower(c));
        if (i < 0) result.Append(c);
        else if (char.IsUpper(c) && Latin[i].Length > 0) result.Append(char.ToUpper(Latin[i][0])).Append(Latin[i], 1, Latin[i].Length - 1);
        else result.Append(Latin[i]);
      }
      return result.ToString();
    }

    // Runs the action on a copy of the items, so that it may remove them from the collection
    public static void ForEach<T>(this IEnumerable<T> items, Action<T> action)
    {
      foreach (T item in items.ToList()) action(item);
    }
  }
}
