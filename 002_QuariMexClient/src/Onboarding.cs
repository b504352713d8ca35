/*
 * Defines the onboarding steps and two stores for the current step: one in memory and one a small
 * text file under the local application data folder. The file store maps unknown content or read
 * failures to Terms. It writes to a uniquely named temporary file and then replaces the target
 * with a move; write failures are silently dropped.
 */
namespace QuariMex.Client;

public enum OnboardingStep { Terms, Introduction, Complete }

/// <summary>Atomic GUI-owned step progress; agreement remains service evidence.</summary>
public interface IOnboardingProgress {
    OnboardingStep Read();
    void Write(OnboardingStep step);
}

/// <summary>Deterministic progress store for developer review.</summary>
public sealed class MemoryOnboardingProgress(OnboardingStep initial = OnboardingStep.Terms) : IOnboardingProgress {
    private OnboardingStep step = initial;
    public OnboardingStep Read() => step;
    public void Write(OnboardingStep value) => step = value;
}

public sealed class FileOnboardingProgress(string? path = null) : IOnboardingProgress {
    private readonly string path = path ?? Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QuariMex", "UI",
        "onboarding-step");
    public OnboardingStep Read() {
        try {
            return File.ReadAllText(path) switch {
                "introduction" => OnboardingStep.Introduction,
                "complete" => OnboardingStep.Complete,
                _ => OnboardingStep.Terms
            };
        } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        { return OnboardingStep.Terms; }
    }
    public void Write(OnboardingStep step) {
        try {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // A new name for each write keeps concurrent writers from sharing a temporary file.
            var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            // The finally block removes the temporary file whenever the move did not consume it.
            try {
                File.WriteAllText(temp, step switch {
                    OnboardingStep.Introduction => "introduction",
                    OnboardingStep.Complete => "complete",
                    _ => "terms"
                });
                File.Move(temp, path, true);
            } finally { if (File.Exists(temp)) File.Delete(temp); }
        } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        { }
    }
}
