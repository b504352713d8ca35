namespace QuariMex.Client;

/// <summary>Durable progress strictly before terms, between terms and introduction, and after introduction.</summary>
public interface IOnboardingProgress
{
    OnboardingStep Read();
    void Write(OnboardingStep step);
}

/// <summary>
/// Steps are ordered; Terms is first, so an unset step means Terms.
/// </summary>
public enum OnboardingStep { Terms, Introduction, Complete }
