/*
 * Wraps one HttpListener response so handler code can answer a request with text, bytes, a
 * boolean, an encoded string or an image. The constructor reads a request header, sends its value
 * back in a response header, echoes the request method in another header, and sets further headers
 * and a default content type from StringTable. Each Respond method builds a body and, except the
 * image path, hands it to WriteResponse. WriteResponse writes UTF-8 bytes and closes the output
 * stream, so an instance is meant for a single answer.
 */
using System;
using System.IO;
using System.Text;
using System.Web;
using System.Net;
using Newtonsoft.Json;

namespace App.Certificates
{
    public class HttpResponder
    {
        private System.IO.Stream outputStream;
        private System.Net.HttpListenerResponse response;

        public HttpResponder(System.Net.HttpListenerContext context)
        {
            string origin = context.Request.Headers[StringTable.ReadString(164)];
            response = context.Response;
            response.AddHeader(StringTable.ReadString(3157), origin);
            response.AppendHeader(StringTable.ReadString(3212), context.Request.HttpMethod);
            response.AppendHeader(StringTable.ReadString(3269), StringTable.ReadString(3334));
            response.AppendHeader(StringTable.ReadString(3343), StringTable.ReadString(3402));
            response.ContentType = StringTable.ReadString(3423);
        }

        internal bool RespondWithText(string text)
        {
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(text);
            return RespondWithBytes(bytes);
        }

        internal bool RespondWithBytes(byte[] bytes)
        {
            // Text and raw bytes both reach the client as Base64 between two StringTable
            // fragments; RespondWithText first turns its text into UTF-8 bytes.
            string text = Convert.ToBase64String(bytes);
            string json = StringTable.ReadString(3046) + text + StringTable.ReadString(3067);
            return WriteResponse(json, false);
        }

        internal bool RespondWithBoolean(bool b)
        {
            string json = StringTable.ReadString(3046) + b.ToString() + StringTable.ReadString(3067);
            return WriteResponse(json, false);
        }

        internal void RespondWithImage(System.Drawing.Image image)
        {
            response.ContentType = StringTable.ReadString(3072);
            System.IO.MemoryStream ms = new System.IO.MemoryStream();
            // The image is saved in its own raw format to memory and copied straight to the
            // response, so this path sets no content length.
            image.Save(ms, image.RawFormat);
            ms.WriteTo(response.OutputStream);
            response.OutputStream.Close();
        }

        internal bool WriteResponse(string text, bool writeJsonContent)
        {
            if (writeJsonContent)
                response.ContentType = StringTable.ReadString(3091);

            if (response == null)
                return false;
            
            outputStream = response.OutputStream;
            try
            {
                // The content length is set before anything is written; any exception while
                // writing is swallowed and reported as false.
                response.ContentLength64 = System.Text.Encoding.UTF8.GetByteCount(text);
                byte[] buffer = System.Text.Encoding.UTF8.GetBytes(text);
                outputStream.Write(buffer, 0, buffer.Length);
                outputStream.Close();
                return true;
            }
            catch (Exception)
            {

                return false;
            }

        }

        internal bool RespondWithEncoded(string value)
        {
            // Unlike RespondWithBytes, the value is URL-safe Base64 encoded by Base64Helper and
            // uses a different leading fragment.
            string encoded = Base64Helper.EncodeUrlSafeBase64(value);
            string json = StringTable.ReadString(3136) + encoded + StringTable.ReadString(3067);
            return WriteResponse(json, false);
        }
    }
}
