/*
 * Gives HTTPClientBase its requests as HTTPNET4Request objects that carry this client's Username
 * and Password.
 */
using Janus.Utils;

namespace Janus.Comms {
    public class HTTPClient : HTTPClientBase {
        public HTTPClient() : base() {

        }

        protected override HTTPCommsRequest CreateRequest(HTTPReq request) {
            return new HTTPNET4Request(this, Username, Password, request);
        }

    }

}
