using System.Security.Cryptography;

namespace GameAgent.Abstractions;
