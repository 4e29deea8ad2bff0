namespace App.Certificates
{
	using System;
	using System.Diagnostics;
	using System.Net;
	using Velvetra.Dordelin.Commons;
	using Velvetra.Dordelin.Validation;
	using Velvetra.Dordelin.WebSign;
	using NLog;
	using System.Windows.Forms;

	/// <summary>
	/// Hosts one HttpListener and serves requests one at a time, because the next accept is started
	/// only after the current request finishes.
	/// </summary>
	public class ListenerHost
	{
		public delegate void MessageEventHandler(object source, MessageEventArgs e);

		private HttpListener listener;

		private HttpResponder responder;

		public event MessageEventHandler MessageReceived;

		public ListenerHost()
		{
		}

		public void StartListening(string prefix)
		{
			NLog.Logger currentClassLogger = LogManager.GetCurrentClassLogger();
			try
			{
				// HttpListener needs operating system support; without it, startup fails with
				// listener error code 1001.
				if (!HttpListener.IsSupported)
				{
					throw new ListenerException(1001, new HttpListenerException());
				}
				this.listener = new HttpListener();
				this.listener.Prefixes.Add(prefix);
				this.listener.Start();
				// Only the first accept starts here; HandleRequest starts each later one.
				this.listener.BeginGetContext(new AsyncCallback(this.HandleRequest), null);
			}
			catch (CertificateVerificationException certificateVerificationException)
			{
				string message = null;
				Exception originalException = certificateVerificationException.GetOriginalException();
				if (originalException != null)
				{
					message = originalException.Message;
				}
				// Reply format is code, separator, localized user message, separator, inner
				// message; a null inner message concatenates as empty and Trim removes trailing
				// whitespace.
				this.responder.RespondWithEncoded(string.Concat(certificateVerificationException.GetErrorCode().ToString(), StringTable.ReadString(1), certificateVerificationException.GetUserMessage(Program.language), StringTable.ReadString(4), message).Trim());
			}
			catch (VelvetraLibException velvetraLibException)
			{
				string message = null;
				Exception originalException = velvetraLibException.GetOriginalException();
				if (originalException != null)
				{
					message = originalException.Message;
				}
				this.responder.RespondWithEncoded(string.Concat(velvetraLibException.GetErrorCode().ToString(), StringTable.ReadString(1), velvetraLibException.GetUserMessage(Program.language), StringTable.ReadString(4), message).Trim());
			}
			catch (HttpListenerException httpListenerException)
			{
				// A listener failure during startup is logged and ends the process instead of
				// replying.
				currentClassLogger.Info(httpListenerException.Message);
				Environment.Exit(Environment.ExitCode);
				Process.GetCurrentProcess().Kill();
			}
			catch (Exception exception)
			{
				// Any other startup failure is shown in a dialog before the process exits.
				MessageBox.Show(exception.Message, Program.ErrorTitle(), MessageBoxButtons.OK, MessageBoxIcon.Hand);
				currentClassLogger.Info(exception.Message);
				Environment.Exit(Environment.ExitCode);
				Process.GetCurrentProcess().Kill();
			}
		}

		public void HandleRequest(IAsyncResult result)
		{
			// A null listener means listening never started; returning before the try also skips
			// the re-arm in finally.
			if (this.listener == null)
			{
				return;
			}
			// A connection the client aborted has no request to answer; only the next accept is started.
			HttpListenerContext httpListenerContext;
			try
			{
				httpListenerContext = this.listener.EndGetContext(result);
			}
			catch (HttpListenerException)
			{
				this.listener.BeginGetContext(new AsyncCallback(this.HandleRequest), null);
				return;
			}
			try
			{
				// The responder is replaced per request so the catch blocks reply to this
				// request's client.
				this.responder = new HttpResponder(httpListenerContext);
				(new SignRequestHandler(httpListenerContext.Request, this.responder)).Handle();
			}
			catch (CertificateVerificationException certificateVerificationException)
			{
				NLog.Logger logger = LogManager.GetCurrentClassLogger();
				logger.Info(certificateVerificationException.Message);
				logger.Error(string.Concat(certificateVerificationException.GetErrorCode().ToString(), certificateVerificationException.Message));
				string originalMessage = string.Empty;
				Exception originalException = certificateVerificationException.GetOriginalException();
				if (originalException != null)
				{
					originalMessage = originalException.Message;
				}
				string errorStack = string.Empty;
				// Each stacked verification error is appended as separator, code, separator,
				// message, so the client receives the whole chain.
				foreach (Velvetra.Dordelin.Validation.CertificateVerificationError verificationError in certificateVerificationException.GetVerificationErrorStack())
				{
					errorStack = string.Concat(errorStack, StringTable.ReadString(9), verificationError.ErrorCode.ToString(), StringTable.ReadString(1), verificationError.Message);
				}
				this.responder.RespondWithEncoded(string.Concat(certificateVerificationException.GetErrorCode().ToString(), StringTable.ReadString(1), certificateVerificationException.GetUserMessage(Program.language), StringTable.ReadString(12), errorStack));
			}
			catch (VelvetraLibException velvetraLibException)
			{
				NLog.Logger logger = LogManager.GetCurrentClassLogger();
				logger.Info(velvetraLibException.Message);
				logger.Error(string.Concat(velvetraLibException.GetErrorCode().ToString(), velvetraLibException.Message));
				string originalMessage = string.Empty;
				Exception originalException = velvetraLibException.GetOriginalException();
				if (originalException != null)
				{
					originalMessage = originalException.Message;
				}
				// Only code 5004 with either marker text in the inner message gets the fixed plain
				// response; every other library error takes the coded path.
				if ((!originalMessage.Contains(StringTable.ReadString(19)) && !originalMessage.Contains(StringTable.ReadString(38))) || velvetraLibException.GetErrorCode() != 5004)
				{
					// With no responder to reply through, the error is shown in a dialog and the
					// process exits.
					if (this.responder == null)
					{
						MessageBox.Show(string.Concat(velvetraLibException.GetErrorCode().ToString(), StringTable.ReadString(1), velvetraLibException.GetUserMessage(Program.language)), velvetraLibException.GetMessageTitle(Program.language), MessageBoxButtons.OK, MessageBoxIcon.Hand);
						Environment.Exit(Environment.ExitCode);
						Process.GetCurrentProcess().Kill();
					}
					else
					{
						this.responder.RespondWithEncoded(string.Concat(velvetraLibException.GetErrorCode().ToString(), StringTable.ReadString(1), velvetraLibException.GetUserMessage(Program.language), StringTable.ReadString(4)));
					}
				}
				else
				{
					this.responder.WriteResponse(StringTable.ReadString(53), false);
				}
			}
			catch (Exception exception)
			{
				NLog.Logger logger = LogManager.GetCurrentClassLogger();
				logger.Info(exception.Message);
				logger.Error(exception.Message);
				// A library exception wrapped in another exception is unwrapped so the client
				// still gets its code and localized message.
				if (!(exception.InnerException is VelvetraLibException))
				{
					this.responder.RespondWithEncoded(exception.Message);
				}
				else
				{
					VelvetraLibException innerException = (VelvetraLibException)exception.InnerException;
					string originalMessage = string.Empty;
					Exception originalException = innerException.GetOriginalException();
					if (originalException != null)
					{
						originalMessage = originalException.Message;
					}
					this.responder.RespondWithEncoded(string.Concat(innerException.GetErrorCode().ToString(), StringTable.ReadString(1), innerException.GetUserMessage(Program.language), StringTable.ReadString(4)));
				}
			}
			finally
			{
				// Starting the next accept in finally keeps serving after every handled error.
				this.listener.BeginGetContext(new AsyncCallback(this.HandleRequest), null);
			}
		}
	}
}
