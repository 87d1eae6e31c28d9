namespace AlraRen.Tests;

/// <summary>Small MQL5 sources carrying the EA framework's anchors, shared by the tests.</summary>
internal static class Samples
{
    /// <summary>A netting-account SELNOTO Pro style EA: blind PositionSelect, long Ticket, exact lot compare, stale profit read.</summary>
    public const string NettingEa = """
//+------------------------------------------------------------------+
//|                                                    Sample EA.mq5 |
//+------------------------------------------------------------------+
#property copyright "Sample"
#property version   "1.00"

static input double Entry_Amount = 0.01; // Entry lots
static input int Magic_Number = 1234; // Magic number

#define OP_FLAT -1
#define OP_BUY 0
#define OP_SELL 1

class Position
  {
public:
   int               PosType;
   double            Lots;
   double            Profit;
   long              Ticket;
  };

class Strategy
  {
public:
   string            StrategyName;
  };

class StrategyManager
  {
public:
   Strategy         *GetStrategy(void);
  };

class ActionTrade
  {
private:
   double            epsilon;
   int               consecutiveLosses;
   Position         *position;
   int               SetAggregatePosition(Position *pos);
   void              DetectPositionClosing(void);
public:
                     ActionTrade(void);
   bool              ManageOrderSend(int type,double lots);
   void              OnTrade(void) { DetectPositionClosing(); }
  };

void ActionTrade::ActionTrade(void)
  {
   epsilon = 0.000001;
   position = new Position();
  }

int ActionTrade::SetAggregatePosition(Position *pos)
  {
   pos.PosType = OP_FLAT;
   pos.Lots    = 0;
   pos.Profit  = 0;
   pos.Ticket  = 0;
   if(!PositionSelect(_Symbol))
      return(0);
   pos.PosType = (int)PositionGetInteger(POSITION_TYPE);
   pos.Lots    = PositionGetDouble(POSITION_VOLUME);
   pos.Profit  = PositionGetDouble(POSITION_PROFIT);
   pos.Ticket  = PositionGetInteger(POSITION_TICKET);
   return(1);
  }

void ActionTrade::DetectPositionClosing(void)
  {
   double oldProfit = position.Profit;
   int    oldType   = position.PosType;
   SetAggregatePosition(position);
   if(oldType==OP_FLAT || position.PosType!=OP_FLAT)
      return;
   if(oldProfit<0)
      consecutiveLosses++;
   else
      consecutiveLosses=0;
  }

bool ActionTrade::ManageOrderSend(int type,double lots)
  {
   double orderLots=NormalizeDouble(lots,2);
   MqlTradeRequest request;
   MqlTradeResult  result;
   ZeroMemory(request);
   ZeroMemory(result);
   request.action       = TRADE_ACTION_DEAL;
   request.symbol       = _Symbol;
   request.volume       = orderLots;
   request.type         = type==OP_BUY ? ORDER_TYPE_BUY : ORDER_TYPE_SELL;
   request.price        = SymbolInfoDouble(_Symbol,type==OP_BUY ? SYMBOL_ASK : SYMBOL_BID);
   if(request.price>0)
     {
      if(request.volume>0)
        {
         if(PositionSelect(_Symbol))
           {
            ulong  posType = PositionGetInteger(POSITION_TYPE);
            ulong  ticket  = PositionGetInteger(POSITION_TICKET);
            double volume  = PositionGetDouble(POSITION_VOLUME);
            if((type==OP_BUY && posType==POSITION_TYPE_BUY) || (type==OP_SELL && posType==POSITION_TYPE_SELL))
               request.position=ticket; // Adding
            else
              {
               if(volume == orderLots)
                  request.position=ticket; // Close
               else
                 {
                  if(volume>orderLots)
                     request.position=ticket; // Reducing
                  else if(volume<orderLots)
                     request.position=ticket; // Reverse
                 }
              }
           }
        }
     }
   return(OrderSend(request,result));
  }

Strategy *StrategyManager::GetStrategy(void)
  {
   Strategy *strategy=new Strategy();
   strategy.StrategyName="Sample Strategy";
   return(strategy);
  }

ActionTrade *actionTrade;

int OnInit()
  {
   actionTrade=new ActionTrade();
   actionTrade.EntryAmount = Entry_Amount;
   return(INIT_SUCCEEDED);
  }

void OnTick()
  {
   actionTrade.ManageOrderSend(OP_BUY,Entry_Amount);
  }

void OnTrade()
  {
   actionTrade.OnTrade();
  }

void OnDeinit(const int reason)
  {
   delete actionTrade;
  }
""";

    /// <summary>A second strategy on the same framework: its own name and magic.</summary>
    public static readonly string SecondEa = NettingEa.Replace("Sample Strategy", "Second Strategy").Replace("= 1234;", "= 5678;");
}
