/*
 * Reads and writes a non-public instance field of ClassWithPrivatMember by name through
 * reflection, and casts the value it reads to PrivatMemberVal.
 */
using System.Linq.Expressions;
using System.Reflection;

namespace VELVARIA.Core.Utils
{
    public class PrivatMemberAcc<ClassWithPrivatMember, PrivatMemberVal>
    {
        public PrivatMemberVal GetValue(ClassWithPrivatMember classPtr, string privatePrmName)
        {
            // Only fields declared on ClassWithPrivatMember itself are found. An unknown name
            // gives a null FieldInfo, so the call throws NullReferenceException.
            return (PrivatMemberVal)typeof(ClassWithPrivatMember).GetField(privatePrmName, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(classPtr);
        }

        public void SetValue(ClassWithPrivatMember classPtr, string privatePrmName, PrivatMemberVal Val)
        {
            typeof(ClassWithPrivatMember).GetField(privatePrmName, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(classPtr, Val);
        }
    }
}
