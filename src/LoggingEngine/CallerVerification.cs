using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Security.Policy;

namespace TELRAVIK.VLM.LoggingEngine
{
   /// <summary>
   /// Several methods are exposed on the LoggingEngine that only
   /// license server assemblies can leverage. In those cases, we
   /// verify the calling assembly is a licensing assembly by
   /// verifying the publisher's key.
   /// </summary>
   static class CallerVerification
   {
      /// <summary>
      /// Determines if the calling assembly is based from the same
      /// source as the current assembly
      /// </summary>
      public static void ThrowIfCallingAssemblyIsNotLicensing()
      {
         try
         {
            // The first frame whose method lives in another assembly is taken, so helpers inside
            // this assembly are skipped. If every frame belongs to this assembly, First throws and
            // access is denied.
            var callingAssembly = new StackTrace().GetFrames().Select(frame => frame.GetMethod().Module.Assembly).First(assembly => assembly != Assembly.GetExecutingAssembly());
            if (IsAssemblyLicenseAssembly(callingAssembly))
            {
               return;
            }
         }
         catch (Exception exception)
         {
            // Any failure during the check is logged and then falls through to the throw, so an
            // error never grants access.
            Logger.LogException("Exception while checking if calling assembly is a licensing assembly", exception);
         }

         //if we couldn't figure out who the caller is or not a licensing assembly, throw.
         throw new UnauthorizedAccessException();
      }

      /// <summary>
      /// Determines if the calling method is based from the same
      /// source as the current assembly
      /// </summary>
      public static void ThrowIfCallingMethodIsNotLicensing()
      {
         try
         {
            // Frame 2 skips this method and its direct caller, so the caller's caller is checked;
            // adding a wrapper in between shifts which method is inspected.
            var callingMethod = new StackFrame(2).GetMethod();
            if (IsAssemblyLicenseAssembly(callingMethod.Module.Assembly))
            {
               return;
            }
         }
         catch (Exception exception)
         {
            Logger.LogException("Exception while checking if calling method is from a licensing assembly.", exception);
         }

         //if we couldn't figure out who the caller is or not a licensing assembly, throw.
         throw new UnauthorizedAccessException();
      }

      private static bool IsAssemblyLicenseAssembly(Assembly assembly)
      {
         // Access is granted only when the caller's strong-name public key equals this assembly's;
         // any exception here makes the callers deny access.
         var universalPublicKey = assembly.Evidence.GetHostEvidence<StrongName>().PublicKey;
         return Assembly.GetExecutingAssembly().Evidence.GetHostEvidence<StrongName>().PublicKey.Equals(universalPublicKey);
      }
   }
}
