// Stand-in for the Microsoft Graph 4.x client (package cannot be restored here). No cloud is
// reachable from this machine, so the client answers as a signed-in account that holds no data:
// "me" has no profile fields, every collection is empty, and any item, photo or content asked
// for by id is not found (ServiceException, 404). Only the members the suite calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.Graph
{
    /// <summary>
    /// GraphServiceClient roots a tree of request builders, each carrying a relative path down from
    /// Me or Drives. Each Request() call makes a request bound to the client and that path. Each
    /// GetAsync first runs the caller's authentication provider on a GET for the path, then either
    /// returns an empty result or throws. The exists flag, fixed where each builder is made,
    /// chooses between the two: the drive root and the account's own collections give empty pages,
    /// while paths built from an id give a 404.
    /// </summary>
    public interface IAuthenticationProvider
    {
        Task AuthenticateRequestAsync(HttpRequestMessage request);
    }

    public class DelegateAuthenticationProvider : IAuthenticationProvider
    {
        private readonly Func<HttpRequestMessage, Task> _authenticate;

        public DelegateAuthenticationProvider(Func<HttpRequestMessage, Task> authenticate)
        {
            _authenticate = authenticate;
        }

        public Task AuthenticateRequestAsync(HttpRequestMessage request) => _authenticate(request);
    }

    public class ServiceException : Exception
    {
        public ServiceException(string message, HttpStatusCode statusCode) : base(message)
        {
            StatusCode = statusCode;
        }

        public HttpStatusCode StatusCode { get; }
    }

    public class Option
    {
        public Option(string name, string value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }
        public string Value { get; }
    }

    public class QueryOption : Option
    {
        public QueryOption(string name, string value) : base(name, value)
        {
        }
    }

    public class GraphServiceClient
    {
        public GraphServiceClient(IAuthenticationProvider authenticationProvider)
        {
            AuthenticationProvider = authenticationProvider;
            Me = new UserRequestBuilder(this);
            Drives = new CollectionRequestBuilder<Drive, IGraphServiceDrivesCollectionPage, IGraphServiceDrivesCollectionRequest>(this, "drives");
        }

        public IAuthenticationProvider AuthenticationProvider { get; }

        public UserRequestBuilder Me { get; }

        public CollectionRequestBuilder<Drive, IGraphServiceDrivesCollectionPage, IGraphServiceDrivesCollectionRequest> Drives { get; }

        /// <summary>Runs the caller's authentication provider on the request, as every Graph call does.</summary>
        internal async Task AuthenticateAsync(string path)
        {
            // The message is built only so the authentication provider can act on it, and it is
            // disposed unsent. The real client sends the authenticated request over HTTP.
            using (var message = new HttpRequestMessage(HttpMethod.Get, "https://graph.microsoft.com/v1.0/" + path))
            {
                if (AuthenticationProvider != null)
                {
                    await AuthenticationProvider.AuthenticateRequestAsync(message).ConfigureAwait(false);
                }
            }
        }

        internal static ServiceException NotFound(string path) =>
            new ServiceException("Resource not found: " + path, HttpStatusCode.NotFound);
    }

    public class UserRequestBuilder
    {
        private readonly GraphServiceClient _client;

        internal UserRequestBuilder(GraphServiceClient client)
        {
            _client = client;
            Photo = new ProfilePhotoRequestBuilder(client);
            Drive = new DriveRequestBuilder(client);
            Drives = new CollectionRequestBuilder<Drive, IUserDrivesCollectionPage, IUserDrivesCollectionRequest>(client, "me/drives");
            CalendarGroups = new CalendarGroupsRequestBuilder(client);
            Calendars = new CalendarsRequestBuilder(client);
        }

        public ProfilePhotoRequestBuilder Photo { get; }
        public DriveRequestBuilder Drive { get; }
        public CollectionRequestBuilder<Drive, IUserDrivesCollectionPage, IUserDrivesCollectionRequest> Drives { get; }
        public CalendarGroupsRequestBuilder CalendarGroups { get; }
        public CalendarsRequestBuilder Calendars { get; }

        public UserRequest Request() => new UserRequest(_client);
    }

    public class UserRequest
    {
        private readonly GraphServiceClient _client;

        internal UserRequest(GraphServiceClient client)
        {
            _client = client;
        }

        public async Task<User> GetAsync()
        {
            await _client.AuthenticateAsync("me").ConfigureAwait(false);
            // Returns a User with no properties set once the provider has run; a provider that
            // throws makes this call throw instead. The real call fills the User from the response
            // body.
            return new User();
        }
    }

    public class ProfilePhotoRequestBuilder
    {
        internal ProfilePhotoRequestBuilder(GraphServiceClient client)
        {
            Content = new StreamRequestBuilder(client, "me/photo/$value");
        }

        public StreamRequestBuilder Content { get; }
    }

    public class StreamRequestBuilder
    {
        private readonly GraphServiceClient _client;
        private readonly string _path;

        internal StreamRequestBuilder(GraphServiceClient client, string path)
        {
            _client = client;
            _path = path;
        }

        public StreamRequest Request() => new StreamRequest(_client, _path);
    }

    public class StreamRequest
    {
        private readonly GraphServiceClient _client;
        private readonly string _path;

        internal StreamRequest(GraphServiceClient client, string path)
        {
            _client = client;
            _path = path;
        }

        public async Task<Stream> GetAsync(CancellationToken cancellationToken = default(CancellationToken), HttpCompletionOption completionOption = HttpCompletionOption.ResponseContentRead)
        {
            await _client.AuthenticateAsync(_path).ConfigureAwait(false);
            // Always throws after authenticating, so no photo or file stream is ever returned. The
            // real request returns the content when the item exists.
            throw GraphServiceClient.NotFound(_path);
        }
    }

    public class DriveRequestBuilder
    {
        private readonly GraphServiceClient _client;

        internal DriveRequestBuilder(GraphServiceClient client)
        {
            _client = client;
            Root = new DriveItemRequestBuilder(client, "me/drive/root", exists: true);
        }

        public DriveItemRequestBuilder Root { get; }

        public DriveItemsRequestBuilder Items => new DriveItemsRequestBuilder(_client);
    }

    public class DriveItemsRequestBuilder
    {
        private readonly GraphServiceClient _client;

        internal DriveItemsRequestBuilder(GraphServiceClient client)
        {
            _client = client;
        }

        /// <summary>
        /// Every id, including an empty one, yields a builder flagged as missing. Its children
        /// request therefore throws a 404, and its content request throws like every stream
        /// request.
        /// </summary>
        public DriveItemRequestBuilder this[string id] => new DriveItemRequestBuilder(_client, "me/drive/items/" + id, exists: false);
    }

    public class DriveItemRequestBuilder
    {
        internal DriveItemRequestBuilder(GraphServiceClient client, string path, bool exists)
        {
            Children = new CollectionRequestBuilder<DriveItem, IDriveItemChildrenCollectionPage, IDriveItemChildrenCollectionRequest>(client, path + "/children", exists);
            Content = new StreamRequestBuilder(client, path + "/content");
        }

        public CollectionRequestBuilder<DriveItem, IDriveItemChildrenCollectionPage, IDriveItemChildrenCollectionRequest> Children { get; }
        public StreamRequestBuilder Content { get; }
    }

    public class CalendarGroupsRequestBuilder : CollectionRequestBuilder<CalendarGroup, IUserCalendarGroupsCollectionPage, IUserCalendarGroupsCollectionRequest>
    {
        private readonly GraphServiceClient _client;

        internal CalendarGroupsRequestBuilder(GraphServiceClient client) : base(client, "me/calendarGroups")
        {
            _client = client;
        }

        public CalendarGroupRequestBuilder this[string id] => new CalendarGroupRequestBuilder(_client, "me/calendarGroups/" + id);
    }

    public class CalendarGroupRequestBuilder
    {
        internal CalendarGroupRequestBuilder(GraphServiceClient client, string path)
        {
            Calendars = new CollectionRequestBuilder<Calendar, ICalendarGroupCalendarsCollectionPage, ICalendarGroupCalendarsCollectionRequest>(client, path + "/calendars", exists: false);
        }

        public CollectionRequestBuilder<Calendar, ICalendarGroupCalendarsCollectionPage, ICalendarGroupCalendarsCollectionRequest> Calendars { get; }
    }

    public class CalendarsRequestBuilder
    {
        private readonly GraphServiceClient _client;

        internal CalendarsRequestBuilder(GraphServiceClient client)
        {
            _client = client;
        }

        public CalendarRequestBuilder this[string id] => new CalendarRequestBuilder(_client, "me/calendars/" + id);
    }

    public class CalendarRequestBuilder
    {
        internal CalendarRequestBuilder(GraphServiceClient client, string path)
        {
            CalendarView = new CollectionRequestBuilder<Event, ICalendarCalendarViewCollectionPage, ICalendarCalendarViewCollectionRequest>(client, path + "/calendarView", exists: false);
        }

        public CollectionRequestBuilder<Event, ICalendarCalendarViewCollectionPage, ICalendarCalendarViewCollectionRequest> CalendarView { get; }
    }

    /// <summary>Builds requests for one collection; an account with no data holds no items.</summary>
    public class CollectionRequestBuilder<T, TPage, TRequest>
        where TPage : class, ICollectionPage<T, TRequest>
        where TRequest : class, ICollectionRequest<TPage>
    {
        private readonly GraphServiceClient _client;
        private readonly string _path;
        private readonly bool _exists;

        internal CollectionRequestBuilder(GraphServiceClient client, string path, bool exists = true)
        {
            _client = client;
            _path = path;
            _exists = exists;
        }

        public TRequest Request() => Request(null);

        public TRequest Request(IEnumerable<Option> options) =>
            (TRequest)(object)new CollectionRequest<T, TPage, TRequest>(_client, _path, _exists, options);
    }

    internal class CollectionRequest<T, TPage, TRequest> :
        IDriveItemChildrenCollectionRequest, IUserDrivesCollectionRequest, IGraphServiceDrivesCollectionRequest,
        IUserCalendarGroupsCollectionRequest, ICalendarGroupCalendarsCollectionRequest, ICalendarCalendarViewCollectionRequest
        where TPage : class, ICollectionPage<T, TRequest>
        where TRequest : class, ICollectionRequest<TPage>
    {
        private readonly GraphServiceClient _client;
        private readonly string _path;
        private readonly bool _exists;

        public CollectionRequest(GraphServiceClient client, string path, bool exists, IEnumerable<Option> options)
        {
            _client = client;
            _path = path;
            _exists = exists;
            // The options are copied and kept in QueryOptions, but nothing reads them. Filters,
            // selects and paging options therefore change nothing here, whereas the real client
            // adds them to the request URL.
            QueryOptions = new List<Option>(options ?? new Option[0]);
        }

        public IList<Option> QueryOptions { get; }

        private async Task<object> GetPageAsync()
        {
            await _client.AuthenticateAsync(_path).ConfigureAwait(false);
            // The check comes after authentication, so the provider runs even for a path that ends
            // in a 404.
            if (!_exists)
            {
                throw GraphServiceClient.NotFound(_path);
            }
            return new CollectionPage<T, TRequest>();
        }

        async Task<IDriveItemChildrenCollectionPage> ICollectionRequest<IDriveItemChildrenCollectionPage>.GetAsync() => (IDriveItemChildrenCollectionPage)await GetPageAsync();
        async Task<IUserDrivesCollectionPage> ICollectionRequest<IUserDrivesCollectionPage>.GetAsync() => (IUserDrivesCollectionPage)await GetPageAsync();
        async Task<IGraphServiceDrivesCollectionPage> ICollectionRequest<IGraphServiceDrivesCollectionPage>.GetAsync() => (IGraphServiceDrivesCollectionPage)await GetPageAsync();
        async Task<IUserCalendarGroupsCollectionPage> ICollectionRequest<IUserCalendarGroupsCollectionPage>.GetAsync() => (IUserCalendarGroupsCollectionPage)await GetPageAsync();
        async Task<ICalendarGroupCalendarsCollectionPage> ICollectionRequest<ICalendarGroupCalendarsCollectionPage>.GetAsync() => (ICalendarGroupCalendarsCollectionPage)await GetPageAsync();
        async Task<ICalendarCalendarViewCollectionPage> ICollectionRequest<ICalendarCalendarViewCollectionPage>.GetAsync() => (ICalendarCalendarViewCollectionPage)await GetPageAsync();
    }

    internal class CollectionPage<T, TRequest> : List<T>,
        IDriveItemChildrenCollectionPage, IUserDrivesCollectionPage, IGraphServiceDrivesCollectionPage,
        IUserCalendarGroupsCollectionPage, ICalendarGroupCalendarsCollectionPage, ICalendarCalendarViewCollectionPage
        where TRequest : class
    {
        public IList<T> CurrentPage => this;

        // An empty account has a single page: there is never a next one.
        IDriveItemChildrenCollectionRequest ICollectionPage<DriveItem, IDriveItemChildrenCollectionRequest>.NextPageRequest => null;
        IUserDrivesCollectionRequest ICollectionPage<Drive, IUserDrivesCollectionRequest>.NextPageRequest => null;
        IGraphServiceDrivesCollectionRequest ICollectionPage<Drive, IGraphServiceDrivesCollectionRequest>.NextPageRequest => null;
        IUserCalendarGroupsCollectionRequest ICollectionPage<CalendarGroup, IUserCalendarGroupsCollectionRequest>.NextPageRequest => null;
        ICalendarGroupCalendarsCollectionRequest ICollectionPage<Calendar, ICalendarGroupCalendarsCollectionRequest>.NextPageRequest => null;
        ICalendarCalendarViewCollectionRequest ICollectionPage<Event, ICalendarCalendarViewCollectionRequest>.NextPageRequest => null;

        IList<DriveItem> ICollectionPage<DriveItem, IDriveItemChildrenCollectionRequest>.CurrentPage => (IList<DriveItem>)(object)this;
        IList<Drive> ICollectionPage<Drive, IUserDrivesCollectionRequest>.CurrentPage => (IList<Drive>)(object)this;
        IList<Drive> ICollectionPage<Drive, IGraphServiceDrivesCollectionRequest>.CurrentPage => (IList<Drive>)(object)this;
        IList<CalendarGroup> ICollectionPage<CalendarGroup, IUserCalendarGroupsCollectionRequest>.CurrentPage => (IList<CalendarGroup>)(object)this;
        IList<Calendar> ICollectionPage<Calendar, ICalendarGroupCalendarsCollectionRequest>.CurrentPage => (IList<Calendar>)(object)this;
        IList<Event> ICollectionPage<Event, ICalendarCalendarViewCollectionRequest>.CurrentPage => (IList<Event>)(object)this;

        IEnumerator<DriveItem> IEnumerable<DriveItem>.GetEnumerator() => ((IList<DriveItem>)(object)this).GetEnumerator();
        IEnumerator<Drive> IEnumerable<Drive>.GetEnumerator() => ((IList<Drive>)(object)this).GetEnumerator();
        IEnumerator<CalendarGroup> IEnumerable<CalendarGroup>.GetEnumerator() => ((IList<CalendarGroup>)(object)this).GetEnumerator();
        IEnumerator<Calendar> IEnumerable<Calendar>.GetEnumerator() => ((IList<Calendar>)(object)this).GetEnumerator();
        IEnumerator<Event> IEnumerable<Event>.GetEnumerator() => ((IList<Event>)(object)this).GetEnumerator();
    }

    public interface ICollectionPage<T, TRequest> : IEnumerable<T>
    {
        IList<T> CurrentPage { get; }
        TRequest NextPageRequest { get; }
    }

    public interface ICollectionRequest<TPage>
    {
        Task<TPage> GetAsync();
    }

    public interface IDriveItemChildrenCollectionPage : ICollectionPage<DriveItem, IDriveItemChildrenCollectionRequest> { }
    public interface IDriveItemChildrenCollectionRequest : ICollectionRequest<IDriveItemChildrenCollectionPage> { }
    public interface IUserDrivesCollectionPage : ICollectionPage<Drive, IUserDrivesCollectionRequest> { }
    public interface IUserDrivesCollectionRequest : ICollectionRequest<IUserDrivesCollectionPage> { }
    public interface IGraphServiceDrivesCollectionPage : ICollectionPage<Drive, IGraphServiceDrivesCollectionRequest> { }
    public interface IGraphServiceDrivesCollectionRequest : ICollectionRequest<IGraphServiceDrivesCollectionPage> { }
    public interface IUserCalendarGroupsCollectionPage : ICollectionPage<CalendarGroup, IUserCalendarGroupsCollectionRequest> { }
    public interface IUserCalendarGroupsCollectionRequest : ICollectionRequest<IUserCalendarGroupsCollectionPage> { }
    public interface ICalendarGroupCalendarsCollectionPage : ICollectionPage<Calendar, ICalendarGroupCalendarsCollectionRequest> { }
    public interface ICalendarGroupCalendarsCollectionRequest : ICollectionRequest<ICalendarGroupCalendarsCollectionPage> { }
    public interface ICalendarCalendarViewCollectionPage : ICollectionPage<Event, ICalendarCalendarViewCollectionRequest> { }
    public interface ICalendarCalendarViewCollectionRequest : ICollectionRequest<ICalendarCalendarViewCollectionPage> { }
}
