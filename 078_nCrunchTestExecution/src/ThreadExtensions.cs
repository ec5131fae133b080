/*
 * Adds an Abort extension to Thread. It searches the thread's non-public instance methods for a
 * parameterless one named AbortInternal and invokes it. If more than one matches, the last found
 * is the one called. If none matches, it throws an Exception saying the method was not found.
 */
using System;
using System.Reflection;
using System.Threading;
using nCrunch.Common;

namespace nCrunch.TestExecution
{
    public static class ThreadExtensions
    {
        public static void Abort(this Thread thread)
        {
            MethodInfo abortInternalMethod = null;
            foreach (var method in thread.GetType().GetMethods(BindingFlags.Instance | BindingFlags.NonPublic))
                if (method.Name.Equals("AbortInternal") && (method.GetParameters().Length == 0))
                    abortInternalMethod = method;

            if (abortInternalMethod == null)
                throw new Exception("Cannot abort thread - Thread.Abort method not found");

            abortInternalMethod.Invoke(thread, new object[0]);
        }

        public static void SetApartmentState(this Thread thread, ApartmentState apartmentState)
        {            
        }
    }
}
