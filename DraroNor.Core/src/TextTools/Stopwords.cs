/*
 * Builds one set of words once, when the type is first used, with every word passed through
 * OfflineSummarizer.Normalize. Is then checks a token against those stored forms.
 */
namespace DraroNor.Core.TextTools;

/// <summary>
/// English, French and Arabic function words, left out of keyword and summary scoring.
/// Tokens arrive through OfflineSummarizer.Normalize, so the list is kept in that form.
/// </summary>
public static class Stopwords
{
    /// <summary>
    /// Double spaces leave no empty entries, because RemoveEmptyEntries drops them. Words that
    /// normalise to the same form collapse into one entry in the set.
    /// </summary>
    private static readonly HashSet<string> Words = new(
        (// English
         "a an the and or but if then else of to in on at by for with from into onto over under about as is are was were be been " +
         "being am do does did done have has had having it its this that these those there here he she they we you i me him her " +
         "them us my your his our their what which who whom whose when where why how not no nor so than too very can could will " +
         "would shall should may might must also just only all any both each few more most other some such own same up down out " +
         "off again further once because while until after before between through during above below " +
         // French
         "le la les un une des du de d l et ou mais donc or ni car que qui quoi dont où ce cet cette ces il elle ils elles on nous " +
         "vous je tu me te se lui leur leurs son sa ses mon ma mes ton ta tes notre nos votre vos est sont était être avoir a ont " +
         "au aux en dans par pour sur sous avec sans ne pas plus moins très aussi comme si y " +
         // Arabic
         "في من إلى الى على عن مع هذا هذه ذلك تلك هو هي هم هن نحن أنا انا أنت انت ما لا لم لن إن ان أن كان كانت يكون التي الذي " +
         "الذين اللذان ثم أو او بل قد كل بعض غير بين عند حتى إذا اذا لقد كما أي اي و ف ب ل ك")
        .Split(' ', StringSplitOptions.RemoveEmptyEntries)
        .Select(OfflineSummarizer.Normalize));

    /// <summary>
    /// The set uses the default string comparer, so a token counts as a stopword only when it
    /// equals a stored normalised form exactly.
    /// </summary>
    public static bool Is(string token) => Words.Contains(token);
}
