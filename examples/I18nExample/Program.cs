using System;
using Obnevio.I18n;
using TimeZone = Obnevio.I18n.TimeZone;

// Formats today's date, a number, an amount and a share in each locale named on the command line
// (en_US and de_DE when none is given), through 013's wrappers over ICU.
internal static class Program
{
    private static void Main(string[] args)
    {
        if (args.Length == 0)
        {
            args = new[] { "en_US", "de_DE" };
        }
        foreach (string name in args)
        {
            using (Locale locale = Locale.CreateFromName(name))
            using (Calendar calendar = Calendar.CreateInstance("gregorian", TimeZone.GetGmt(), locale))
            using (SimpleDateFormat dateFormat = new SimpleDateFormat("EEEE, d MMMM yyyy", locale))
            using (FieldPosition position = new FieldPosition())
            using (NumberFormat number = NumberFormat.CreateInstance(locale))
            using (NumberFormat currency = NumberFormat.CreateCurrencyInstance(locale))
            using (NumberFormat percent = NumberFormat.CreatePercentInstance(locale))
            {
                calendar.SetTime(DateTime.UtcNow);
                Console.WriteLine("{0} ({1}, {2})", locale.Name, locale.Language, locale.Territory);
                Console.WriteLine("  date:     {0}", dateFormat.Format(calendar, position));
                Console.WriteLine("  number:   {0}", number.Format(1234567.891));
                Console.WriteLine("  currency: {0}", currency.Format(1234.5));
                Console.WriteLine("  percent:  {0}", percent.Format(0.25));
            }
        }
    }
}
