namespace TallyInsightPro.Application.Interfaces;

// ============================================================
// TOTP / Two-Factor Authentication
// ============================================================

public interface ITotpService
{
    /// <summary>Generates a fresh shared secret.</summary>
    string GenerateSecret();

    /// <summary>Verifies a code against the secret.</summary>
    bool VerifyCode(string secret, string code);

    /// <summary>Builds the otpauth:// URI used to render a QR code for enrollment.</summary>
    string BuildProvisioningUri(string secret, string accountLabel, string issuer = "Tally Insight Pro");
}

// ============================================================
// Formula Engine
// ============================================================

public interface IFormulaEngineService
{
    /// <summary>Validates a formula without evaluating it.</summary>
    void Validate(string expression, IReadOnlySet<string> knownFieldNames);

    /// <summary>Evaluates a formula against a dictionary of field values.</summary>
    decimal Evaluate(string expression, IReadOnlyDictionary<string, decimal> fieldValues);

    /// <summary>Detects circular references across a set of named formula expressions.</summary>
    IReadOnlyList<string> DetectCircularReferences(IReadOnlyDictionary<string, string> namedExpressions);
}
