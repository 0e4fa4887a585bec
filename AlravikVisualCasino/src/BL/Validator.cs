/*
 * Subclasses add rules through Rule, usually in their constructors. Validate evaluates every rule
 * in the order added, collects the messages of those that fail, and throws them together as one
 * ValidationException.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Alravik.VisualCasino.BL
{
    using System.ComponentModel.DataAnnotations;

    public class ValidationRule<T>
    {
        public Func<T, bool> Condition { get; }
        public string ErrorMessage { get; }

        public ValidationRule(Func<T, bool> condition, string errorMessage)
        {
            Condition = condition;
            ErrorMessage = errorMessage;
        }

        /// <summary>
        /// A null result means the rule passed; otherwise the rule's message is returned.
        /// </summary>
        public string? Evaluate(T instance)
        {
            return Condition(instance) ? null : ErrorMessage;
        }
    }

    public abstract class Validator<T>
    {
        private readonly List<ValidationRule<T>> _rules = new();

        protected Validator() { }

        protected void Rule(Func<T, bool> condition, string message)
        {
            _rules.Add(new ValidationRule<T>(condition, message));
        }

        /// <summary>
        /// Does not stop at the first failure. The messages are joined with newlines. It either
        /// returns true or throws, so it never returns false.
        /// </summary>
        public bool Validate(T instance)
        {
            var errors = _rules
                .Select(rule => rule.Evaluate(instance))
                .Where(msg => msg != null)
                .Cast<string>()
                .ToList();

            if (errors.Any())
            {
                throw new ValidationException(string.Join(Environment.NewLine, errors));
            }

            return true;
        }
    }

}
