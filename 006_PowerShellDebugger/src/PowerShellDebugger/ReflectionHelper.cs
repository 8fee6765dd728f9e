/*
 * Reads, writes and invokes instance members of an object through reflection, including non-public
 * members declared on base types. Dotted paths are resolved one segment at a time: each segment's
 * value becomes the object searched for the next one. For writes, every segment but the last is
 * read this way before the final member is assigned. Every lookup goes through GetMemberInfo. The
 * throwException flag chooses between a NotSupportedException and a null or silent result when a
 * step cannot be resolved.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;

namespace PowerShellDebugger
{
    /// <summary>
    /// Provides a method to easily access hidden fields.
    /// </summary>
    /// <remarks>
    /// This class is used for reading out private or internal fields and properties in order
    /// to access members of third party assemblies that are inherently not accessible by the 
    /// host debugger.
    /// </remarks>
    public static class ReflectionHelper
    {
        /// <summary>
        /// Gets the value of a (nested) field from a given object. Allows the use of '.' to navigate
        /// through values, e.g. myObject.myDictionary.blueTeam.colorPurple
        /// </summary>
        public static object GetFieldValue(object fromObject, string fieldNames, bool checkDash, bool throwException)
        {
            string[] steps = fieldNames.Split('.');

            // A single name skips the loop and gives the same result the loop would give for one
            // step.
            if (steps.Length == 1)
            {
                return GetMemberValue(fromObject, fieldNames, checkDash, throwException);
            }

            // Example for "a.b.c": the value of member a on fromObject is searched for b, and b's
            // value is searched for c, which is returned.
            for (int i = 0; i < steps.Length; i++)
            {
                fromObject = GetMemberValue(fromObject, steps[i], checkDash, throwException);
                // A null value partway along ends the walk with null even when throwException is
                // true. A null result therefore means either a null value on the path or, when not
                // throwing, a missing member.
                if (fromObject == null)
                {
                    return null;
                }
            }

            return fromObject;
        }

        /// <summary>
        /// This internal shortcut throws NotSupportedException whenever a member cannot be
        /// resolved.
        /// </summary>
        internal static object GetFieldValue(object fromObject, string fieldNames, bool checkDash)
        {
            return GetFieldValue(fromObject, fieldNames, checkDash, true);
        }

        /// <summary>
        /// Sets the value of a field with the given value object. Allows use of '.'
        /// </summary>
        public static void SetFieldValue(object fromObject, string fieldNames, Object value, bool checkDash)
        {
            // The public overload passes true, so an unresolved member throws.
            SetFieldValue(fromObject, fieldNames, value, checkDash, true);
        }

        internal static void SetFieldValue(object fromObject, string fieldNames, Object value, bool checkDash, bool throwException)
        {
            string[] steps = fieldNames.Split('.');
            if (steps.Length == 1)
            {

                // The value must be assignable to the member's type, or reflection throws
                // ArgumentException. A match that is neither a field nor a property, such as a
                // method, is not assigned and raises no exception.
                MemberInfo member = GetMemberInfo(fromObject, fieldNames, checkDash);
                if (member != null)
                {
                    if (member is FieldInfo)
                    {
                        (member as FieldInfo).SetValue(fromObject, value);
                    }
                    else if (member is PropertyInfo)
                    {
                        (member as PropertyInfo).SetValue(fromObject, value, null);
                    }
                }
                else
                {
                    // Without throwException, a missing member is ignored and nothing is written.
                    if (throwException)
                    {
                        throw new NotSupportedException();
                    }
                }
            }
            else
            {
                for (int i = 0; i < steps.Length; i++)
                {
                    // Every step but the last only navigates; its value becomes the owner searched
                    // by the next step.
                    if (i < steps.Length - 1)
                    {
                        // With throwException set, GetMemberValue already throws for a missing
                        // member, so the null check below only catches members whose value is
                        // null.
                        fromObject = GetMemberValue(fromObject, steps[i], checkDash, throwException);
                        if (fromObject == null)
                        {
                            if (throwException)
                            {
                                throw new NotSupportedException();
                            }
                            else
                            {
                                return;
                            }
                        }
                    }

                    else
                    {
                        // The last step is looked up on the owner the walk reached, and is
                        // assigned there under the same field-or-property rule as the single-step
                        // case.
                        MemberInfo member = GetMemberInfo(fromObject, steps[i], checkDash);
                        if (member != null)
                        {
                            if (member is FieldInfo)
                            {
                                (member as FieldInfo).SetValue(fromObject, value);
                            }
                            else if (member is PropertyInfo)
                            {
                                (member as PropertyInfo).SetValue(fromObject, value, null);
                            }
                        }
                        else
                        {
                            if (throwException)
                            {
                                throw new NotSupportedException();
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the first type, in GetTypes order, whose full name ends with typeName, ignoring
        /// case. There is no dot boundary, so "Host" matches both "A.Host" and "A.PSHost". A null
        /// assembly yields null. A ReflectionTypeLoadException from GetTypes reaches the caller.
        /// </summary>
        public static Type GetHiddenType(Assembly assembly, string typeName)
        {
            if (assembly != null)
            {
                foreach (Type type in assembly.GetTypes())
                {
                    if (type.FullName.EndsWith(typeName, StringComparison.OrdinalIgnoreCase))
                        return type;
                }
            }

            return null;
        }
        
        private static MemberInfo GetMemberInfo(object fromObject, string fieldName, bool checkDash)
        {
            if(fromObject != null)
            {
                // Because IgnoreCase is set, "name" and "Name" both match, so a field and a
                // property that differ only in case can both be returned.
                MemberInfo[] result = fromObject.GetType().GetMember(
                    fieldName,
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.IgnoreCase);

                if (result.Length == 0)
                {
                    // With checkDash set, a miss retries the name with an underscore prefix, e.g.
                    // "count" and then "_count".
                    if (checkDash)
                    {
                        result = fromObject.GetType().GetMember(
                            "_" + fieldName,
                            BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.IgnoreCase);
                    }
                }

                // go up a level in the base types
                for (Type baseType = fromObject.GetType().BaseType; baseType != null && (result == null || result.Length == 0); baseType = baseType.BaseType)
                {
                    // GetMember on the runtime type does not return private members declared on
                    // base types. Each base type is therefore searched with the same underscore
                    // rule until one matches or the chain ends.
                    result =
                        baseType.GetMember(fieldName,
                                           BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance |
                                           BindingFlags.IgnoreCase);

                    if (result.Length == 0)
                    {
                        if (checkDash)
                        {
                            result =
                                baseType.GetMember(
                                    "_" + fieldName,
                                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance |
                                    BindingFlags.IgnoreCase);
                        }
                    }
                }

                // When several members match, whichever one GetMember lists first is used, so
                // overloads or names that clash only in case are settled by that order.
                if (result != null && result.Length >= 1)
                {
                    return result[0];
                }
                else
                {
                    return null;
                }
            }
            else
            {
                // A null object yields no member, which the callers turn into an exception or a
                // null result.
                return null;
            }

        }

        private static object GetMemberValue(object fromObject, string fieldName, bool checkDash, bool throwException)
        {
            MemberInfo member = GetMemberInfo(fromObject, fieldName, checkDash);

            if (member != null)
            {
                // Properties are read with no index arguments. Any other member is read as a
                // field.
                if (member is PropertyInfo)
                {
                    return (member as PropertyInfo).GetValue(fromObject, null);
                }
                else
                {
                    return (member as FieldInfo).GetValue(fromObject);
                }
            }
            else
            {
                // When throwException is false, a missing member and a member whose value is null
                // both come back as null.
                if (throwException)
                {
                    throw new NotSupportedException();
                }
                else
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Invokes a hidden/private method from a given object.
        /// </summary>
        public static Object InvokeHiddenMethod(object fromObject, string methodName, object[] parameters)
        {
            // The public overload passes true, so a missing method throws NotSupportedException.
            return InvokeHiddenMethod(fromObject, methodName, parameters, true);
        }

        internal static object InvokeHiddenMethod(object fromObject, string methodName, object[] parameters, bool throwException)
        {
            // The underscore retry is off for methods. Only the first matching member is
            // considered. If it is not a method, the lookup fails. If it is an overload whose
            // parameters differ from those passed, Invoke throws.
            MethodInfo method = GetMemberInfo(fromObject, methodName, false) as MethodInfo;
            if (method != null)
            {
                // An exception raised inside the invoked method arrives wrapped in a
                // TargetInvocationException.
                return method.Invoke(fromObject, parameters);
            }
            else
            {
                if (throwException)
                {
                    throw new NotSupportedException();
                }
                else
                {
                    return null;
                }
            }
        }
    }
}
