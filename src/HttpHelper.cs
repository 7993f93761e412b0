/*
 * Sends one HTTP request synchronously and returns the outcome as a result object instead of
 * throwing for most failures. Curl gets or creates a shared HttpClient for each base address.
 * Then, under a lock on that client, it builds the query string, method, headers and body from
 * CurlOpts and blocks on the send. It then writes the response body to a file, or reads it as text
 * and parses form or JSON content. Failures use made-up status codes: 999 as the preset, 901 for
 * body building, 900 for sending, and 801 or 802 for parsing. HttpWebProxy and
 * HttpClientTimeoutSecs are read only when a client is first created for a base address, so they
 * must be set before the first call to that address.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Web.Script.Serialization;

using System.Net.Http;
using System.Net.Http.Headers;

namespace ValtaFen {

	public class HttpHelper {
		/// <summary>
		/// Passing false means no byte-order mark is written, so JSON and text bodies begin
		/// directly with their content.
		/// </summary>
		public static UTF8Encoding utf8Encoder = new UTF8Encoding(false);

		public static JavaScriptSerializer JSSerializer = new JavaScriptSerializer();
		/// <summary>
		/// Keyed by the exact BaseAddress string. Curl locks this map during lookup and insert, so
		/// two concurrent first calls to one address end up with a single client.
		/// </summary>
		public static Dictionary<string, HttpClient> httpClientMap = new Dictionary<string, HttpClient>();

		/// <summary>
		/// When non-null, new clients send through this proxy using the default credentials.
		/// </summary>
		public static string HttpWebProxy;
		/// <summary>
		/// Zero or negative leaves HttpClient's own default timeout in place.
		/// </summary>
		public static int HttpClientTimeoutSecs = 0;

		/// <summary>
		/// Joins messages down the inner-exception chain; for example, A wrapping B gives "A --&gt;
		/// B".
		/// </summary>
		public static string FullExMessage(Exception ex) {
			String em = ex.Message;
			while (ex.InnerException != null) {
				ex = ex.InnerException;
				em += " --> ";
				em += ex.Message;
			}
			return em;
		}

		/// <summary>
		/// Body sources are checked in the order BodyForm, BodyJson, BodyText, BodyFilePath,
		/// BodyStream; the first non-null one is sent and the rest are ignored. QueryStringText
		/// takes precedence over QueryStringForm.
		/// </summary>
		public class CurlOpts {
			public string BaseAddress { get; set; }
			public string Url { get; set; }
			public string Method { get; set; }

			public Dictionary<string, string> Headers { get; set; }
			public string Authorization { get; set; }

			public string ContentType { get; set; }
			public string ContentEncoding { get; set; }
			public string Accept { get; set; }
			public bool Json { get; set; }

			public Dictionary<string, string> QueryStringForm { get; set; }
			public string QueryStringText { get; set; }
			public Dictionary<string, string> BodyForm { get; set; }
			public Dictionary<string, object> BodyJson { get; set; }
			public string BodyText { get; set; }
			public Stream BodyStream { get; set; }
			public string BodyFilePath { get; set; }

			public string ResponseFilePath { get; set; }

			public CurlOpts() {
				// Any Method other than put, post or head, compared case-insensitively, is sent as
				// GET.
				Method = "get";
			}

			public override string ToString() {
				return "BaseAddress: " + BaseAddress + ", path: " + Url + ", method: " + Method;
			}
		}

		public class CurlResponse {
			public bool Error { get; set; }
			/// <summary>
			/// Holds the HTTP status, or a made-up code of 801 or higher when the request did not
			/// complete normally.
			/// </summary>
			public int StatusCode { get; set; }
			public DateTime LastModified { get; set; }
			public string ResponseText { get; set; }

			public Dictionary<string, string> ResponseForm { get; set; }
			public Dictionary<string, dynamic> ResponseJson { get; set; }
		}

		public static HttpHelper.CurlResponse Curl(CurlOpts opts) {

			CurlResponse rsp = new CurlResponse();
			HttpClient cli;

			Stream uploadBodyFilePathStream = null;
			string qs = null;

			// These preset failure values are what callers see unless a later step overwrites
			// them.
			rsp.StatusCode = 999;
			rsp.Error = true;
			rsp.LastModified = default(DateTime);
			rsp.ResponseText = "undefined";

			lock (httpClientMap) {
				if (httpClientMap.ContainsKey(opts.BaseAddress)) {
					cli = httpClientMap[opts.BaseAddress];
				} else {
					if (HttpWebProxy != null) {
						WebProxy proxyObject = new WebProxy(HttpWebProxy);
						proxyObject.UseDefaultCredentials = true;
						var hch = new System.Net.Http.HttpClientHandler() {
							Proxy = proxyObject,
							UseProxy = true,
						};
						cli = new HttpClient(hch);
					} else {
						cli = new HttpClient();
					}
					// A BaseAddress that is not an absolute URI makes the Uri constructor throw
					// here, outside any try, so the exception reaches the caller.
					cli.BaseAddress = new Uri(opts.BaseAddress);
					if (HttpClientTimeoutSecs > 0) {
						cli.Timeout = TimeSpan.FromSeconds(HttpClientTimeoutSecs);
					}
					httpClientMap[opts.BaseAddress] = cli;
					cli.DefaultRequestHeaders.Clear();
					cli.DefaultRequestHeaders.ExpectContinue = false;
					cli.DefaultRequestHeaders.ConnectionClose = false;
				}
			}
			// Locking the client serialises every request to the same base address, including the
			// blocking wait, so concurrent callers to one host run one after another.
			lock (cli) {

				// form the query string
				if (opts.QueryStringText != null) {
					qs = opts.QueryStringText;
				} else if (opts.QueryStringForm != null) {
					var q = new StringBuilder();
					int i = 0;
					foreach (var kvp in opts.QueryStringForm) {
						if (i > 0) {
							q.Append("&");
						}
						q.Append(HttpUtility.UrlEncode(kvp.Key));
						q.Append("=");
						q.Append(HttpUtility.UrlEncode(kvp.Value));
						i++;
					}
					qs = q.ToString();
				}
				// The "?" is left off when Url already ends with one; for example, Url "items?"
				// with form {a: 1} gives "items?a=1".
				if (qs != null && !opts.Url.EndsWith("?")) {
					qs = "?" + qs;
				}

				// create HttpMethod

				var method = System.Net.Http.HttpMethod.Get;
				if (opts.Method.Equals("put", StringComparison.OrdinalIgnoreCase)) {
					method = System.Net.Http.HttpMethod.Put;
				}
				if (opts.Method.Equals("post", StringComparison.OrdinalIgnoreCase)) {
					method = System.Net.Http.HttpMethod.Post;
				}
				if (opts.Method.Equals("head", StringComparison.OrdinalIgnoreCase)) {
					method = System.Net.Http.HttpMethod.Head;
				}
				// A relative Url is resolved against the client's BaseAddress.
				var req = new HttpRequestMessage(method, opts.Url + qs);

				if (opts.Authorization != null) {
					req.Headers.Add("Authorization", opts.Authorization);
				}
				if (opts.Headers != null) {
					foreach (var kvp in opts.Headers) {
						req.Headers.Add(kvp.Key, kvp.Value);
					}
				}
				// Only body construction is guarded here; for example, a missing BodyFilePath
				// makes FileStream throw, and the method returns status 901.
				try {
					if (opts.BodyForm != null) {
						req.Content = new FormUrlEncodedContent(opts.BodyForm);
					} else if (opts.BodyJson != null) {
						String text = JSSerializer.Serialize(opts.BodyJson);
						byte[] byteArray = utf8Encoder.GetBytes(text);
						req.Content = new ByteArrayContent(byteArray);
					} else if (opts.BodyText != null) {
						byte[] byteArray = utf8Encoder.GetBytes(opts.BodyText);
						req.Content = new ByteArrayContent(byteArray);
					} else if (opts.BodyFilePath != null) {
						// This method owns the file stream and closes it in the finally after
						// sending. A caller's BodyStream is not closed here.
						uploadBodyFilePathStream = new FileStream(opts.BodyFilePath, FileMode.Open);
						req.Content = new StreamContent(uploadBodyFilePathStream);
					} else if (opts.BodyStream != null) {
						req.Content = new StreamContent(opts.BodyStream);
					}
				} catch (Exception ex) {
					rsp.Error = true;
					rsp.StatusCode = 901;
					rsp.ResponseText = HttpHelper.FullExMessage(ex);
					return rsp;
				}
				if (req.Content != null) {
					// An explicit ContentType wins. Otherwise the type is chosen from the body
					// kind, and form bodies keep the type that FormUrlEncodedContent sets itself.
					if (opts.ContentType != null) {
						req.Content.Headers.ContentType = new MediaTypeHeaderValue(opts.ContentType);
					} else if (opts.Json || opts.BodyJson != null) {
						req.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
						req.Content.Headers.ContentType.CharSet = "utf-8";
					} else if (opts.BodyText != null) {
						req.Content.Headers.ContentType = new MediaTypeHeaderValue("text/plain");
						req.Content.Headers.ContentType.CharSet = "utf-8";
					} else if (opts.BodyFilePath != null || opts.BodyStream != null) {
						req.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
					}
					if (opts.ContentEncoding != null) {
						req.Content.Headers.Add("Content-Encoding", opts.ContentEncoding);
					}
				}
				if (opts.Accept != null) {
					req.Headers.Add("Accept", opts.Accept);
				} else if (opts.Json || opts.BodyJson != null) {
					req.Headers.Add("Accept", "application/json");
				}
				Task<HttpResponseMessage> sendTask;
				HttpResponseMessage remoteRsp;
				try {
					sendTask = cli.SendAsync(req);
					// Result blocks until the send finishes. Its failures arrive wrapped in an
					// AggregateException, so FullExMessage unrolls the inner chain to include the
					// real cause.
					remoteRsp = sendTask.Result;
				} catch (Exception ex) {
					rsp.StatusCode = 900;
					rsp.Error = true;
					rsp.ResponseText = HttpHelper.FullExMessage(ex);
					return rsp;
				} finally {
					if (uploadBodyFilePathStream != null) {
						uploadBodyFilePathStream.Close();
						uploadBodyFilePathStream = null;
					}
				}
				rsp.StatusCode = (int)remoteRsp.StatusCode;
				// Error now reflects only whether the HTTP status was 2xx; the later parse steps
				// may set it again.
				rsp.Error = !remoteRsp.IsSuccessStatusCode;
				if (remoteRsp.Content != null) {
					if (remoteRsp.Content.Headers != null) {
						if (remoteRsp.Content.Headers.LastModified.HasValue) {
							// The header's offset is converted to local time and only the DateTime
							// part is kept. If the header is absent, the value stays at its
							// default.
							rsp.LastModified = remoteRsp.Content.Headers.LastModified.Value.ToLocalTime().DateTime;
						}
					}
					// The file is written only on success, so error bodies are still read as text.
					// On success ResponseText holds the file path instead of the content.
					if (opts.ResponseFilePath != null && remoteRsp.IsSuccessStatusCode) {
						rsp.ResponseText = opts.ResponseFilePath;
						using (Stream stream = remoteRsp.Content.ReadAsStreamAsync().Result) {
							using (FileStream outputFile = new FileStream(opts.ResponseFilePath, FileMode.Create)) {
								stream.Seek(0, SeekOrigin.Begin);
								stream.CopyTo(outputFile);
								outputFile.Close();
							}
							stream.Close();
						}
					} else {
						rsp.ResponseText = remoteRsp.Content.ReadAsStringAsync().Result;
						if (remoteRsp.Content.Headers.ContentType != null) {
							// Matching is by substring. If parsing fails, status 801 replaces the
							// HTTP status and the exception message replaces the body text.
							if (remoteRsp.Content.Headers.ContentType.MediaType.Contains("x-www-form-urlencoded")) {
								try {
									System.Collections.Specialized.NameValueCollection nvc = System.Web.HttpUtility.ParseQueryString(rsp.ResponseText);
									rsp.ResponseForm = new Dictionary<string, string>();
									for (int i = 0; i < nvc.Count; i++) {
										rsp.ResponseForm.Add(nvc.GetKey(i), nvc.Get(i));
									}
								}
								catch (Exception ex) {
									rsp.Error = true;
									rsp.StatusCode = 801;
									rsp.ResponseText = HttpHelper.FullExMessage(ex);
								}
							}
							// Any media type containing "json", such as application/problem+json,
							// is parsed. If parsing fails, status 802 replaces the HTTP status and
							// the exception message replaces the body text.
							if (remoteRsp.Content.Headers.ContentType.MediaType.Contains("json")) {
								try {
									rsp.ResponseJson = JSSerializer.Deserialize<Dictionary<string, object>>(rsp.ResponseText);
								} catch (Exception ex) {
									rsp.Error = true;
									rsp.StatusCode = 802;
									rsp.ResponseText = HttpHelper.FullExMessage(ex);
								}
							}
						}
					}
				}
				// The task has already finished once Result returned, so this wait does not block.
				sendTask.Wait();
			}

			return rsp;
		}


	}

}
