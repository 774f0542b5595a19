namespace GarvaRen.Core.Rules;

/// <summary>
/// A text transformation that turns clipboard text into a cleaned-up form.
/// </summary>
public interface IRuleRecipe
{
    string Apply(string input);
}
