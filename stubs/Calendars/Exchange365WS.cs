// Stand-in for Exchange365WS, the generated client of Exchange Web Services (a server that can't be had):
// FindItem answers from the JSON file that EWS_CALENDAR_FILE names, for the user and password that it holds,
// with the calendar items within the calendar view's dates.
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using StandIns;

namespace Exchange365WS
{
    /// <summary>
    /// Only the calendar name exists here; the EWS schema's DistinguishedFolderIdNameType has many
    /// more, such as inbox and contacts.
    /// </summary>
    public enum DistinguishedFolderIdNameType
    {
        calendar
    }

    public enum ItemQueryTraversalType
    {
        Shallow
    }

    public enum DefaultShapeNamesType
    {
        Default
    }

    public enum ResponseClassType
    {
        Success,
        Error
    }

    public class BaseFolderIdType
    {
    }

    public class DistinguishedFolderIdType : BaseFolderIdType
    {
        public DistinguishedFolderIdNameType Id { get; set; }
    }

    public class CalendarViewType
    {
        public DateTime StartDate { get; set; }

        public DateTime EndDate { get; set; }

        public int MaxEntriesReturned { get; set; }

        public bool MaxEntriesReturnedSpecified { get; set; }
    }

    public class ItemResponseShapeType
    {
        public DefaultShapeNamesType BaseShape { get; set; }
    }

    public class FindItemType
    {
        public BaseFolderIdType[] ParentFolderIds { get; set; }

        public ItemQueryTraversalType Traversal { get; set; }

        public object Item { get; set; }

        public ItemResponseShapeType ItemShape { get; set; }
    }

    public class FindItemRequest
    {
        public FindItemType Item { get; set; }
    }

    public class ItemIdType
    {
        public string Id { get; set; }
    }

    public class ItemType
    {
        public ItemIdType ItemId { get; set; }

        public string Subject { get; set; }

        public string[] Categories { get; set; }
    }

    public class CalendarItemType : ItemType
    {
        public DateTime Start { get; set; }

        public DateTime End { get; set; }

        public bool IsAllDayEvent { get; set; }

        public string Location { get; set; }
    }

    public class ArrayOfRealItemsType
    {
        public ItemType[] Items { get; set; }
    }

    public class FindItemParentType
    {
        public object Item { get; set; }
    }

    public class ResponseMessageType
    {
        public ResponseClassType ResponseClass { get; set; }

        public string ResponseCode { get; set; }

        public string MessageText { get; set; }
    }

    public class FindItemResponseMessageType : ResponseMessageType
    {
        public FindItemParentType RootFolder { get; set; }
    }

    public class ArrayOfResponseMessagesType
    {
        public ResponseMessageType[] Items { get; set; }
    }

    public class FindItemResponseType
    {
        public ArrayOfResponseMessagesType ResponseMessages { get; set; }
    }

    public class FindItemResponse
    {
        public FindItemResponseType FindItemResponse1 { get; set; }
    }

    public class ExchangeServicePortTypeClient
    {
        public const string FileVariable = "EWS_CALENDAR_FILE";

        /// <summary>
        /// The binding and address are only stored. FindItem never contacts them, whereas the
        /// generated WCF client sends its SOAP request to that endpoint.
        /// </summary>
        public ExchangeServicePortTypeClient(Binding binding, EndpointAddress remoteAddress)
        {
            Binding = binding;
            RemoteAddress = remoteAddress;
        }

        public Binding Binding { get; }

        public EndpointAddress RemoteAddress { get; }

        public ClientCredentials ClientCredentials { get; } = new ClientCredentials();

        /// <summary>
        /// The request's folder ids, traversal and item shape are ignored here; an EWS server uses
        /// them to choose the folder and shape the items it returns.
        /// </summary>
        public FindItemResponse FindItem(FindItemRequest request)
        {
            var mailbox = StandInFile.Read<Mailbox>(FileVariable);
            ResponseMessageType message;
            if (mailbox.User != ClientCredentials.UserName.UserName || mailbox.Password != ClientCredentials.UserName.Password)
            {
                message = new ResponseMessageType { ResponseClass = ResponseClassType.Error, ResponseCode = "ErrorAccessDenied", MessageText = "The user name or password is not valid." };
            }
            else
            {
                var view = (CalendarViewType)request.Item.Item;
                var items = mailbox.Items.Where(i => i.Start < view.EndDate && i.End > view.StartDate).Take(view.MaxEntriesReturned).ToArray();
                message = new FindItemResponseMessageType
                {
                    ResponseClass = ResponseClassType.Success,
                    ResponseCode = "NoError",
                    RootFolder = new FindItemParentType { Item = new ArrayOfRealItemsType { Items = items.Length == 0 ? null : items.Select(i => i.ToItem()).ToArray() } }
                };
            }

            return new FindItemResponse { FindItemResponse1 = new FindItemResponseType { ResponseMessages = new ArrayOfResponseMessagesType { Items = new[] { message } } } };
        }

        private class Mailbox
        {
            public string User { get; set; }

            public string Password { get; set; }

            public MailboxItem[] Items { get; set; } = Array.Empty<MailboxItem>();
        }

        private class MailboxItem
        {
            public string Id { get; set; }

            public string Subject { get; set; }

            public string Location { get; set; }

            public string[] Categories { get; set; }

            public DateTime Start { get; set; }

            public DateTime End { get; set; }

            public bool IsAllDayEvent { get; set; }

            public CalendarItemType ToItem() => new()
            {
                ItemId = new ItemIdType { Id = Id }, Subject = Subject, Location = Location, Categories = Categories,
                Start = Start, End = End, IsAllDayEvent = IsAllDayEvent
            };
        }
    }
}
