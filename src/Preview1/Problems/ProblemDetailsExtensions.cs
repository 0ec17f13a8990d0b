using Microsoft.AspNetCore.Mvc;

namespace Dalnonix.Cms.Preview1.Problems
{
    internal static class ProblemDetailsExtensions
    {
        private const string CodeKey = "code";

        /// <summary>
        /// Returns the value of the ProblemDetails extensions <c>code</c> or empty string.
        /// </summary>
        public static string ProblemCode(this ProblemDetails problem)
        {
            // A missing key or a non-string value both give an empty string.
            return problem.Extensions.TryGetValue(CodeKey, out var code) && code is string str ? str : string.Empty;
        }

        /// <summary>
        /// Sets the value of the ProblemDetails extensions <c>code</c>.
        /// </summary>
        public static void ProblemCode(this ProblemDetails problem, string code)
        {
            // Null or empty removes the key rather than storing it, so the serialized problem has
            // no 'code' member.
            if (code is not null and { Length: > 0 })
                problem.Extensions[CodeKey] = code;
            else if (problem.Extensions.ContainsKey(CodeKey))
                problem.Extensions.Remove(CodeKey);
        }
    }
}
