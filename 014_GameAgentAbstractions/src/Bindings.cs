namespace GameAgent.Abstractions;
