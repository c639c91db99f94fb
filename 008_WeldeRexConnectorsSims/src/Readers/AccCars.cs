/*
 * Turns a numeric car model id into a display name and a series class for snapshots. Both lookups
 * go through one fixed table keyed by id. When an id is not in the table, Name returns a
 * placeholder built from the id, and Class guesses the class from the id's numeric range.
 */
using System.Collections.Generic;
using System.Globalization;

namespace WeldeRex.Connectors.Sims.Readers;

/// <summary>
/// Assetto Corsa Competizione car model ids. The wire carries the numeric id only,
/// so the table has to live here.
/// </summary>
public static class AccCars
{
    /// <summary>
    /// The ids are sparse: 37–49, 54, 62–79 and 81 have no entry and fall through to the fallbacks.
    /// For example, id 54 gives the name "ACC car 54" and the class "GT4". Each tuple holds the
    /// display name first and the series class second.
    /// </summary>
    private static readonly Dictionary<int, (string Name, string Class)> Known = new()
    {
        [0] = ("Porsche 991 GT3 R", "GT3"),
        [1] = ("Mercedes-AMG GT3", "GT3"),
        [2] = ("Ferrari 488 GT3", "GT3"),
        [3] = ("Audi R8 LMS", "GT3"),
        [4] = ("Lamborghini Huracán GT3", "GT3"),
        [5] = ("McLaren 650S GT3", "GT3"),
        [6] = ("Nissan GT-R Nismo GT3 2018", "GT3"),
        [7] = ("BMW M6 GT3", "GT3"),
        [8] = ("Bentley Continental GT3 2018", "GT3"),
        [9] = ("Porsche 991 II GT3 Cup", "CUP"),
        [10] = ("Nissan GT-R Nismo GT3 2017", "GT3"),
        [11] = ("Bentley Continental GT3 2016", "GT3"),
        [12] = ("Aston Martin V12 Vantage GT3", "GT3"),
        [13] = ("Lamborghini Gallardo R-EX", "GT3"),
        [14] = ("Emil Frey Jaguar G3", "GT3"),
        [15] = ("Lexus RC F GT3", "GT3"),
        [16] = ("Lamborghini Huracán GT3 Evo", "GT3"),
        [17] = ("Honda NSX GT3", "GT3"),
        [18] = ("Lamborghini Huracán Super Trofeo", "ST"),
        [19] = ("Audi R8 LMS Evo", "GT3"),
        [20] = ("Aston Martin V8 Vantage GT3", "GT3"),
        [21] = ("Honda NSX GT3 Evo", "GT3"),
        [22] = ("McLaren 720S GT3", "GT3"),
        [23] = ("Porsche 991 II GT3 R", "GT3"),
        [24] = ("Ferrari 488 GT3 Evo", "GT3"),
        [25] = ("Mercedes-AMG GT3 2020", "GT3"),
        [26] = ("Ferrari 488 Challenge Evo", "CHL"),
        [27] = ("BMW M2 CS Racing", "TCX"),
        [28] = ("Porsche 992 GT3 Cup", "CUP"),
        [29] = ("Lamborghini Huracán Super Trofeo EVO2", "ST"),
        [30] = ("BMW M4 GT3", "GT3"),
        [31] = ("Audi R8 LMS GT3 Evo II", "GT3"),
        [32] = ("Ferrari 296 GT3", "GT3"),
        [33] = ("Lamborghini Huracán GT3 Evo 2", "GT3"),
        [34] = ("Porsche 992 GT3 R", "GT3"),
        [35] = ("McLaren 720S GT3 Evo", "GT3"),
        [36] = ("Ford Mustang GT3", "GT3"),
        [50] = ("Alpine A110 GT4", "GT4"),
        [51] = ("Aston Martin V8 Vantage GT4", "GT4"),
        [52] = ("Audi R8 LMS GT4", "GT4"),
        [53] = ("BMW M4 GT4", "GT4"),
        [55] = ("Chevrolet Camaro GT4.R", "GT4"),
        [56] = ("Ginetta G55 GT4", "GT4"),
        [57] = ("KTM X-Bow GT4", "GT4"),
        [58] = ("Maserati MC GT4", "GT4"),
        [59] = ("McLaren 570S GT4", "GT4"),
        [60] = ("Mercedes-AMG GT4", "GT4"),
        [61] = ("Porsche 718 Cayman GT4 Clubsport", "GT4"),
        [80] = ("Audi R8 LMS GT2", "GT2"),
        [82] = ("KTM X-Bow GT2", "GT2"),
        [83] = ("Maserati MC20 GT2", "GT2"),
        [84] = ("Mercedes-AMG GT2", "GT2"),
        [85] = ("Porsche 911 GT2 RS CS Evo", "GT2"),
        [86] = ("Porsche 935", "GT2")
    };

    /// <summary>Display name for a model id; an explicit placeholder for an id the table lacks.</summary>
    public static string Name(int model) =>
        Known.TryGetValue(model, out var car) ? car.Name : "ACC car " + model.ToString(CultureInfo.InvariantCulture);

    /// <summary>Series class for a model id, falling back to the id's numeric range.</summary>
    public static string Class(int model)
    {
        // The table lookup runs before the range rule so that a listed car keeps its own class. Id
        // 9, for instance, lies in the GT3 range but returns "CUP", and id 18 returns "ST".
        if (Known.TryGetValue(model, out var car))
        {
            return car.Class;
        }

        // Ranges are half-open: below 50 is "GT3" (negative ids included), 50–79 is "GT4", and 80
        // or above is "GT2". For example, unlisted id 40 gives "GT3", 70 gives "GT4" and 81 gives
        // "GT2".
        return model < 50 ? "GT3"
            : model < 80 ? "GT4"
            : "GT2";
    }
}
