using System;
using System.Dynamic;

namespace AutoMate.VariableEngine
{
    /// <summary>
    /// AutoMateArrayDynamicObject holds an array handed to the variable catalogs and gives it back as a true array.
    /// </summary>
    public class AutoMateArrayDynamicObject : DynamicObject
    {
        private readonly Array m_HostedArray;

        public AutoMateArrayDynamicObject(Array theArray)
        {
            m_HostedArray = theArray;
        }

        /// <summary>
        /// Only System.Array is a supported target, and it returns the hosted array itself. Any
        /// other type throws InvalidCastException. The provider is ignored.
        /// </summary>
        public object ToType(Type conversionType, IFormatProvider provider)
        {
            if (conversionType == typeof(Array))
                return m_HostedArray;
            throw new InvalidCastException();
        }
    }
}
