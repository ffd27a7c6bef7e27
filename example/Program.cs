/*
 * Runs the zip component once on the message file named by the first argument, as a host would. It
 * calls InitNew, runs Execute with a fresh pipeline context, copies the returned body into the
 * second file, and then disposes what the component registered.
 */
using System;
using System.IO;
using DA.ExposeService.BizTalk.Core.Common.PlComp;
using Microsoft.BizTalk.Component.Interop;
using Microsoft.BizTalk.Message.Interop;

namespace Example
{
    /// <summary>
    /// Does the host's part: runs PlComp_ZipOnTheFly on a message file and writes the body that comes back.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // A wrong argument count returns 2 before any file is opened.
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: Example.exe MESSAGE.xml OUTPUT.zip");
                return 2;
            }

            PlComp_ZipOnTheFly oComponent = new PlComp_ZipOnTheFly();
            oComponent.InitNew();
            PipelineContext oContext = new PipelineContext();
            IBaseMessage oMessage = oComponent.Execute(oContext, new BaseMessage(File.OpenRead(args[0])));
            using (FileStream oOutput = File.Create(args[1]))
            {
                oMessage.BodyPart.Data.CopyTo(oOutput);
            }
            // This runs only after the copy, because the tracker can hold the returned body stream
            // itself, and disposing it earlier would close it unread.
            oContext.ResourceTracker.DisposeAll();

            Console.WriteLine("{0} {1} ({2}) wrote {3}", oComponent.Name, oComponent.Version, oComponent.Description, args[1]);
            return 0;
        }
    }
}
