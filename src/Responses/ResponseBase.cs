/*
 * Serializable base for service responses: a success flag that defaults to true, plus a list of
 * response codes.
 */
using System;
using System.Collections.Generic;

namespace DALRITRO.Server.WindowsService.Responses
{
    [Serializable()]
    public class ResponseBase
    {
        private List<ResponseCodeEnum> _responseCodes;

        public ResponseBase(bool success = true)
        {
            Success = success;
        }

        public bool Success { get; set; }
        public List<ResponseCodeEnum> ResponseCodes
        {
            get
            {
                // Created on first read, so ResponseCodes never returns null, even after it has
                // been set to null.
                if (_responseCodes == null)
                    _responseCodes = new List<ResponseCodeEnum>();
                return _responseCodes;
            }
            set
            {
                _responseCodes = value;
            }
        }
    }
}
