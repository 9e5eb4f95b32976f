using System;
using System.Linq.Expressions;

namespace DaltaRen.Client.Extensions
{
    /// <summary>
    /// Provides extension methods for all objects.
    /// </summary>
    public static class ObjectExtensions
    {
        /// <summary>
        /// Updates the property value specified in the expression when the new value is not equal to the current property object value.
        /// </summary>
        /// <typeparam name="TObject">The type of the object to update.</typeparam>
        /// <typeparam name="TValue">The type of the value to update.</typeparam>
        /// <param name="objectToUpdate">The object to update.</param>
        /// <param name="propertyExpression">The expression used to retrieve the property to update.</param>
        /// <param name="newValue">The new property value.</param>
        /// <returns><c>true</c> if the object was updated; <c>false</c> otherwise.</returns>
        public static bool TryUpdateIfNotEqual<TObject, TValue>(this TObject objectToUpdate, Expression<Func<TObject, TValue>> propertyExpression, TValue newValue)
        {
            // The expression must point at a property. A field or a method call makes the casts in
            // Extract throw.
            var propertyInfo = Extract(propertyExpression);
            var currentValue = (TValue)propertyInfo.GetValue(objectToUpdate);
            // The static Equals treats two nulls as equal and compares boxed values by value, so
            // setting a null property to null reports no update.
            if (Equals(currentValue, newValue))
            {
                return false;
            }

            propertyInfo.SetValue(objectToUpdate, newValue);
            return true;
        }

        /// <summary>
        /// When TValue differs from the property type, for example object for an int property, the
        /// lambda body is a Convert node. The member access is its operand.
        /// </summary>
        private static System.Reflection.PropertyInfo Extract<T1, T2>(Expression<Func<T1, T2>> propertyRefExpression)
        {
            Expression expressionBody = propertyRefExpression.Body;
            return (System.Reflection.PropertyInfo)((MemberExpression)((expressionBody as UnaryExpression)?.Operand ?? expressionBody)).Member;
        }
    }
}
