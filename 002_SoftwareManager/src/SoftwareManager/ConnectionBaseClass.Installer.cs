/*
 * Streams the newest installer executable from the shared update folder over the connection's
 * TCPSocket, and exposes the connection's ID and live socket state. The installer is chosen by
 * comparing the file versions of those executables whose company name passes a check. It is then
 * sent as a start frame carrying the total size, followed by data frames of at most 32768 bytes
 * that each carry their own length. Every frame begins with a four-byte marker, and each size is
 * four bytes, most significant first.
 */
using AlviZo;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Linq;
using System.Text;

namespace SoftwareManager
{
    public partial class SoftwareManagerService
    {

        //  ConnectionBaseClass
        //
        //  This is the base class of all messaging connections to the task.  This provides
        //  the events handling code of each type and the inherited classes setup the 
        //  interpretation of the messages to be sent and handling of the responses.
        //
        public partial class ConnectionBaseClass : ConnectionClassTypes
        {
            //  SendLatestSWInstaller
            //
            //  Sends the newest installer found in the update folder to the other side in
            //  chunks.  If no installer is found, only a size header is sent.
            //
            protected void SendLatestSWInstaller()
            {
                string BaseFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                // Creating the update folder first means a new or empty install finds no files
                // instead of making GetFiles throw on a missing folder.
                string sourceFolder = BaseFolder + @"\CIMCO AS\DALRIVO Update";
                System.IO.Directory.CreateDirectory(sourceFolder);
                var directory = new System.IO.DirectoryInfo(sourceFolder);
                var files = directory.GetFiles("*.exe");
                // Starting at 0.0.0 with a strict greater-than means a file must have a higher
                // version to be picked, a tie keeps the file enumerated first, and the revision
                // part is never compared; for example 2.10.0 beats 2.9.5.
                Version largestVersion = new Version(0, 0, 0);
                uint fileSize = 0;
                string fileName = "";
                string filePath = "";

                long totalTransfer = 0;
                long totalPayloadTransfer = 0;
                string exceptionMessage = "";

                foreach (var file in files)
                {
                    try
                    {
                        // A file with no readable version info, or a null company name, throws
                        // here and is simply skipped; only the last such message is kept.
                        FileVersionInfo fileVersion = FileVersionInfo.GetVersionInfo(file.FullName);
                        if (fileVersion.CompanyName.Contains("DALRIVO"))
                        {
                            Version actualVersion = new Version(fileVersion.FileMajorPart, fileVersion.FileMinorPart, fileVersion.FileBuildPart);
                            if (actualVersion > largestVersion)
                            {
                                largestVersion = actualVersion;
                                fileSize = (uint)file.Length;
                                fileName = file.Name;
                                filePath = file.FullName;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        exceptionMessage = ex.Message;
                    }
                }
                
                // With no qualifying installer the other side still gets one frame, whose marker
                // ends in 3 and whose size field is zero because fileSize was never set.
                if (filePath.Length == 0)
                {
                    // nothing to transfer

                    string sendMessageResult = "";
                    var transferSize = new List<byte>();
                    transferSize.AddRange(new byte[] { 8, 8, 8, 3 });
                    transferSize.Add((byte)((fileSize >> 24) & 0xff));
                    transferSize.Add((byte)((fileSize >> 16) & 0xff));
                    transferSize.Add((byte)((fileSize >> 8) & 0xff));
                    transferSize.Add((byte)((fileSize >> 0) & 0xff));
                    try
                    {
                        TCPSocket.Send(transferSize, false, false);
                        totalTransfer += transferSize.Count();
                    }
                    catch (Exception ex)
                    {
                        sendMessageResult = ex.Message;
                    }
                    return;
                }

                System.IO.FileStream fs = null;
                // If the chosen file cannot be opened, the method returns without sending any
                // frame at all.
                try { fs = new System.IO.FileStream(filePath, System.IO.FileMode.Open, System.IO.FileAccess.Read); }
                catch (Exception ex)
                {
                    exceptionMessage = ex.Message;
                    return;
                }

                // Worked example for a 70000-byte file: the start frame carries the size bytes 00
                // 01 11 70, then three data frames carry 32768, 32768 and 4464 bytes, and the
                // fourth Read returns 0, which ends the loop.
                int stepSize = 32768;
                long fileRead = 0;
                for (int i = 0; ; ++i)
                {
                    byte[] buffer = new byte[stepSize];
                    long readSize = fs.Read(buffer, 0, stepSize);
                    if (readSize == 0)
                        break;
                    fileRead += readSize;
                    string sendMessageResult = "";

                    var streamMessage = new List<byte>();
                    // Only the first pass sends the start frame, and it goes out before that
                    // pass's data, so the total size arrives ahead of any file bytes.
                    if (i == 0)
                    {
                        // add stream start message and the size
                        streamMessage.AddRange(new byte[] { 8, 8, 8, 1 });
                        streamMessage.Add((byte)((fileSize >> 24) & 0xff));
                        streamMessage.Add((byte)((fileSize >> 16) & 0xff));
                        streamMessage.Add((byte)((fileSize >> 8) & 0xff));
                        streamMessage.Add((byte)((fileSize >> 0) & 0xff));
                        fileRead += streamMessage.Count();
                        try
                        {
                            TCPSocket.Send(streamMessage, false, false);
                            totalTransfer += streamMessage.Count();
                        }
                        catch (Exception ex)
                        {
                            sendMessageResult = ex.Message;
                            // A failed send ends the transfer; the loop exits and the stream is
                            // still closed below.
                            break;
                        }
                    }

                    streamMessage.Clear();
                    streamMessage.AddRange(new byte[] { 8, 8, 8, 4 });
                    // The length field holds the count this Read returned rather than the buffer
                    // size, so the last, shorter chunk is sent without padding.
                    streamMessage.Add((byte)((readSize >> 24) & 0xff));
                    streamMessage.Add((byte)((readSize >> 16) & 0xff));
                    streamMessage.Add((byte)((readSize >> 8) & 0xff));
                    streamMessage.Add((byte)((readSize >> 0) & 0xff));
                    for (int j = 0; j < readSize; ++j)
                    {
                        streamMessage.Add(buffer[j]);
                    }
                    try
                    {
                        TCPSocket.Send(streamMessage, false, false);
                        totalTransfer += streamMessage.Count();
                        totalPayloadTransfer += streamMessage.Count();
                    }
                    catch (Exception ex)
                    {
                        sendMessageResult = ex.Message;
                        break;
                    }
                }
                fs.Close();

            }

            //  GetConnectionID
            //
            //  Anyone can get the connection ID since it will not have any meaning without
            //  first accessing TCPServer.
            //
            public string GetConnectionID()
            {
                return ConnectionID;
            }

            //  ConnectionOK
            //
            //  Returns a true if connected to the other side immediately after this command
            //  is called.
            //
            public bool ConnectionOK()
            {
                return TCPSocket.IsConnected();
            }
        };
    }
}
