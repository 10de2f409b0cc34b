/*
 * Fetches calendar items from Exchange Web Services over a SOAP client with transport security and
 * basic credentials. The public overload builds the client and a calendar view bounded by from and
 * to. The private overload sends a FindItem request for that view against the calendar folder. It
 * throws when the first response message is not a success. Otherwise it returns the items it
 * found, or an empty array.
 */
using System.Runtime.Versioning;
using System.Runtime;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System;
using System.Collections.Concurrent;

namespace ClientPlugins.Timelines.ExchangeCalendar.LegacyApi {
	public class ExchangeCalendarService {
		public static IEnumerable<Exchange365WS.CalendarItemType> GetCalendarItems(string username, string password, DateTime from, DateTime to) {
			var address = new Uri("https://outlook.office365.com/EWS/Exchange.asmx");
			var baseBinding = new BasicHttpBinding();
			baseBinding.Security.Mode = BasicHttpSecurityMode.Transport;
			baseBinding.Security.Transport.ClientCredentialType = HttpClientCredentialType.Basic;
			var endpoint = new EndpointAddress(address);
			var service = new Exchange365WS.ExchangeServicePortTypeClient(baseBinding, endpoint);
			service.ClientCredentials.UserName.UserName = username;
			service.ClientCredentials.UserName.Password = password;

			var viewSpec = new Exchange365WS.CalendarViewType() {
				StartDate = from,
				EndDate = to,
			};

			// Allow all results on one page (typically should always be enough)
			viewSpec.MaxEntriesReturned = 1000;
			// A value ending in Specified must be set to true, or the serializer leaves
			// MaxEntriesReturned out of the request.
			viewSpec.MaxEntriesReturnedSpecified = true;


			var items = GetCalendarItems(service, viewSpec);
			return items;
		}

		private static IEnumerable<Exchange365WS.CalendarItemType> GetCalendarItems(Exchange365WS.ExchangeServicePortTypeClient svc, Exchange365WS.CalendarViewType calendarQuery) {
			var request = new Exchange365WS.FindItemType() {
				ParentFolderIds = new Exchange365WS.BaseFolderIdType[] {
					new Exchange365WS.DistinguishedFolderIdType()
				},
			};
			// The folder id is set through a cast, because ParentFolderIds is typed as the base
			// folder-id class.
			var parentFolder = (Exchange365WS.DistinguishedFolderIdType)request.ParentFolderIds[0];
			parentFolder.Id = Exchange365WS.DistinguishedFolderIdNameType.calendar;

			// Use calendar as root
			request.Traversal = Exchange365WS.ItemQueryTraversalType.Shallow;

			request.Item = calendarQuery;

			var shape = new Exchange365WS.ItemResponseShapeType() {
				BaseShape = Exchange365WS.DefaultShapeNamesType.Default,
			};

			request.ItemShape = shape;

			var response = svc.FindItem(new Exchange365WS.FindItemRequest() {
				Item = request,
			});

				// Only the first response message is examined. Its code and text go into the
				// exception message.
				var firstResponse = response.FindItemResponse1.ResponseMessages.Items[0];
			if (firstResponse.ResponseClass != Exchange365WS.ResponseClassType.Success) {
				throw new Exception($"Access failed. (ResponseCode: {firstResponse.ResponseCode}, MessageText:{firstResponse.MessageText})");
			}
			var findResponse = (Exchange365WS.FindItemResponseMessageType)firstResponse;

			var rootFolder = findResponse.RootFolder;
			var items = (Exchange365WS.ArrayOfRealItemsType)rootFolder.Item;
			// A null Items array means the range has no events, and an empty array is returned
			// instead.
			if (items.Items == null) {
				return new Exchange365WS.CalendarItemType[0];
			}

			// Cast is lazy: if an item is not a CalendarItemType, the InvalidCastException comes
			// during enumeration, not here.
			return items.Items.Cast<Exchange365WS.CalendarItemType>();


		}
	}
}
