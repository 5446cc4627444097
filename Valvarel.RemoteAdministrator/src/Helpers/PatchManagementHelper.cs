using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Valvarel.RemoteAdministrator.Common.Core;
using Valvarel.RemoteAdministrator.Extensions;
using Valvarel.RemoteAdministrator.Models;
using weltaRel.ExceptionHandler;
using weltaRel.ExceptionHandler.Models;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;

namespace Valvarel.RemoteAdministrator.Helpers;

public class PatchManagementHelper
{
	public static async Task CollectInformation()
	{
		// Does nothing without a connection string or with a localhost service address.
		if (string.IsNullOrEmpty(ValvarelWebHost.ConnectionString()) || string.IsNullOrEmpty(ValvarelWebHost.PatchManagementUrl()) || ValvarelWebHost.PatchManagementUrl().Contains("localhost"))
		{
			return;
		}
		try
		{
			DbContextOptionsBuilder<ValvarelDbContext> dbContextOptionsBuilder = new DbContextOptionsBuilder<ValvarelDbContext>();
			dbContextOptionsBuilder.UseCustomContextOptionBuilder(ValvarelWebHost.ConnectionString());
			using (ValvarelDbContext dbContext = new ValvarelDbContext(dbContextOptionsBuilder.Options, null))
			{
				string requestUrl = ValvarelWebHost.PatchManagementUrl() + "api/cveInfos";
				int index = 0;
				// Offset for the page; with a page size of 100, index 2 skips 200 rows.
				int num = index * GeneralVariables.AHundred;
				// The total counts all applications, while each page filters to those not yet
				// flagged; flagging rows during the loop shifts later pages, so some rows can be
				// skipped in a run.
				long totalCount = await dbContext.InstalledApplications.LongCountAsync();
				bool saveDb = false;
				IQueryable<InstalledApplication> queryable;
				do
				{
					queryable = dbContext.InstalledApplications.Where((InstalledApplication x) => !x.IsPatchNeeded).Skip(num).Take(GeneralVariables.AHundred);
					// A failure for one application is logged and the rest of the page continues.
					await queryable.ForEachAsync(delegate(InstalledApplication x)
					{
						try
						{
							bool isPatchNeeded = PatchManagementHelper.DoRequest(requestUrl, new
							{
								AppName = x.Name,
								Version = x.Version
							});
							if (x.IsPatchNeeded != isPatchNeeded)
							{
								x.IsPatchNeeded = isPatchNeeded;
								// The flag stays set after the first change, so later pages also
								// save even when nothing in them changed.
								saveDb = true;
							}
						}
						catch (Exception ex2)
						{
							ExceptionHandler.GetExceptionMessage(ex2);
						}
					});
					if (saveDb)
					{
						await dbContext.SaveChangesAsync();
					}
					index++;
					num = index * GeneralVariables.AHundred;
				}
				while (num < totalCount);
			}
		}
		catch (Exception ex)
		{
			ExceptionHandler.GetExceptionMessage(ex);
		}
	}

	/// <summary>
	/// Any failure, including a non-success status, is reported as "no patch needed".
	/// </summary>
	private static bool DoRequest(string requestUrl, object requestObject)
	{
		using HttpClient httpClient = HttpClientFactory.Create();
		try
		{
			Uri requestUri = new Uri(requestUrl);
			HttpRequestMessage httpRequestMessage = new HttpRequestMessage
			{
				RequestUri = requestUri,
				Method = HttpMethod.Post,
				Content = new ByteArrayContent(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(requestObject)))
			};
			HttpRequestMessage httpRequestMessage2 = httpRequestMessage;
			httpRequestMessage2.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
			// Blocks on the send, so each application is queried one after another.
			HttpResponseMessage result = httpClient.SendAsync(httpRequestMessage2).Result;
			result.EnsureSuccessStatusCode();
			string text = result.Content.ReadAsStringAsync().Result;
			bool result2 = JsonConvert.DeserializeObject<bool>(text);
			return result2;
		}
		catch (Exception ex)
		{
			ExceptionHandler.GetExceptionMessage(ex);
			return false;
		}
	}
}
