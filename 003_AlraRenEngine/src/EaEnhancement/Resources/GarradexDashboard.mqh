//+------------------------------------------------------------------+
//| GARRADEX Portfolio Dashboard: on-chart account, risk and strategy |
//| panel. Inlined into the EA by the enhancer (no #include).         |
//+------------------------------------------------------------------+
class CGarradexDashboard
  {
private:
   string            m_prefix;
   string            m_title;
   string            m_names[];
   double            m_dayStartBalance;
   double            m_peakEquity;
   bool              m_killed;
   bool              m_tiled;
   int               m_tab;
   string            m_status;
   datetime          m_statusUntil;
   color             m_back;
   color             m_text;
   void              Label(const int col,const int row,const string text,const color clr)
     {
      string name=m_prefix+"_L"+IntegerToString(col)+"_"+IntegerToString(row);
      if(ObjectFind(0,name)<0)
        {
         ObjectCreate(0,name,OBJ_LABEL,0,0,0);
         ObjectSetInteger(0,name,OBJPROP_CORNER,CORNER_LEFT_UPPER);
         ObjectSetInteger(0,name,OBJPROP_FONTSIZE,9);
         ObjectSetString(0,name,OBJPROP_FONT,"Consolas");
        }
      ObjectSetInteger(0,name,OBJPROP_XDISTANCE,GARRADEX_Dash_PosX+6+col*GARRADEX_Dash_Width/3);
      ObjectSetInteger(0,name,OBJPROP_YDISTANCE,GARRADEX_Dash_PosY+6+row*16);
      ObjectSetInteger(0,name,OBJPROP_COLOR,clr);
      ObjectSetString(0,name,OBJPROP_TEXT,text);
     }
   void              Button(const string id,const int slot,const string text)
     {
      string name=m_prefix+"_B"+id;
      int w=(GARRADEX_Dash_Width-12)/4;
      if(ObjectFind(0,name)<0)
         ObjectCreate(0,name,OBJ_BUTTON,0,0,0);
      ObjectSetInteger(0,name,OBJPROP_XDISTANCE,GARRADEX_Dash_PosX+6+slot*w);
      ObjectSetInteger(0,name,OBJPROP_YDISTANCE,GARRADEX_Dash_PosY+6+12*16);
      ObjectSetInteger(0,name,OBJPROP_XSIZE,w-4);
      ObjectSetInteger(0,name,OBJPROP_YSIZE,18);
      ObjectSetString(0,name,OBJPROP_TEXT,text);
     }
   // Background and text colour of the theme (its index wraps around the palette).
   void              Theme(const int index)
     {
      color back[8]={C'24,26,32',clrWhite,C'18,32,47',C'0,43,54',clrBlack,C'40,44,52',C'13,17,23',C'250,244,230'};
      color text[8]={clrSilver,clrDimGray,clrLightSteelBlue,C'147,161,161',clrLime,C'171,178,191',C'201,209,217',C'88,72,56'};
      int i=MathAbs(index)%8;
      m_back=back[i];
      m_text=text[i];
     }
   void              Status(const string text)
     {
      m_status=text;
      m_statusUntil=TimeLocal()+MathMax(0,GARRADEX_Dash_StatusSec);
     }
   void              Section(const int tab,const int col)
     {
      double balance=AccountInfoDouble(ACCOUNT_BALANCE);
      double equity=AccountInfoDouble(ACCOUNT_EQUITY);
      double margin=AccountInfoDouble(ACCOUNT_MARGIN);
      double level=margin>0 ? equity/margin*100.0 : 0.0;
      double dayLoss=m_dayStartBalance>0 ? (m_dayStartBalance-equity)/m_dayStartBalance*100.0 : 0.0;
      double drawdown=m_peakEquity>0 ? (m_peakEquity-equity)/m_peakEquity*100.0 : 0.0;
      if(tab==0)
        {
         Label(col,1,StringFormat("Balance  %.2f",balance),m_text);
         Label(col,2,StringFormat("Equity   %.2f",equity),m_text);
         Label(col,3,StringFormat("Margin   %.2f  level %.0f%%",margin,level),m_text);
         Label(col,4,StringFormat("Profit   %.2f",AccountInfoDouble(ACCOUNT_PROFIT)),m_text);
        }
      else
         if(tab==1)
           {
            Label(col,1,StringFormat("Daily loss  %.2f%% / %.2f%%",dayLoss,GARRADEX_Dash_DailyLossPct),dayLoss>=GARRADEX_Dash_DailyLossPct ? clrRed : m_text);
            Label(col,2,StringFormat("Drawdown    %.2f%% / %.2f%%",drawdown,GARRADEX_Dash_MaxDDPct),drawdown>=GARRADEX_Dash_MaxDDPct ? clrRed : m_text);
            Label(col,3,StringFormat("Margin lvl  %.0f%% (warn %.0f, lock %.0f)",level,GARRADEX_Dash_MarginWarn,GARRADEX_Dash_MarginLock),
                  margin>0 && level<GARRADEX_Dash_MarginWarn ? clrOrange : m_text);
            Label(col,4,StringFormat("Max risk per trade %.2f%%",GARRADEX_Dash_MaxRiskPct),m_text);
           }
         else
            for(int i=0;i<ArraySize(m_names) && i<10;i++)
               Label(col,1+i,m_names[i],m_text);
     }
public:
   bool              Killed(void) const { return m_killed; }
   void              Init(const string title,const string &names[])
     {
      m_prefix=GARRADEX_Dash_Name;
      m_title=title;
      ArrayCopy(m_names,names);
      m_dayStartBalance=AccountInfoDouble(ACCOUNT_BALANCE);
      m_peakEquity=AccountInfoDouble(ACCOUNT_EQUITY);
      m_killed=false;
      m_tiled=GARRADEX_Dash_TiledStart;
      m_statusUntil=0;
      m_tab=GARRADEX_Dash_DefaultTab<0 ? 0 : GARRADEX_Dash_DefaultTab;
      if(GARRADEX_Dash_Persist && GlobalVariableCheck(m_prefix+"_tab"))
         m_tab=(int)GlobalVariableGet(m_prefix+"_tab");
      Theme(GARRADEX_Dash_Theme);
      string back=m_prefix+"_BG";
      if(ObjectFind(0,back)<0)
         ObjectCreate(0,back,OBJ_RECTANGLE_LABEL,0,0,0);
      ObjectSetInteger(0,back,OBJPROP_XDISTANCE,GARRADEX_Dash_PosX);
      ObjectSetInteger(0,back,OBJPROP_YDISTANCE,GARRADEX_Dash_PosY);
      ObjectSetInteger(0,back,OBJPROP_XSIZE,GARRADEX_Dash_Width);
      ObjectSetInteger(0,back,OBJPROP_YSIZE,13*16+12);
      ObjectSetInteger(0,back,OBJPROP_BGCOLOR,m_back);
      Button("0",0,"Account");
      Button("1",1,"Risk");
      Button("2",2,"Strategies");
      if(GARRADEX_Dash_KillSwitch)
         Button("K",3,"Kill switch");
      OnTimer();
     }
   void              Deinit(void)
     {
      if(GARRADEX_Dash_Persist)
         GlobalVariableSet(m_prefix+"_tab",m_tab);
      ObjectsDeleteAll(0,m_prefix);
     }
   void              OnTimer(void)
     {
      m_peakEquity=MathMax(m_peakEquity,AccountInfoDouble(ACCOUNT_EQUITY));
      for(int c=0;c<3;c++)
         for(int i=1;i<11;i++)
            Label(c,i,"",m_text);
      Label(0,0,m_title+(GARRADEX_Dash_Developer!="" ? "  by "+GARRADEX_Dash_Developer : ""),clrWhite);
      // Tiled: the three tabs side by side until a tab is chosen.
      if(m_tiled)
         for(int t=0;t<3;t++)
            Section(t,t);
      else
         Section(m_tab,0);
      if(GARRADEX_Dash_StatusBar)
         Label(0,11,TimeLocal()<m_statusUntil ? m_status : (m_killed ? "KILL SWITCH ON: no new entries" : "Running"),m_killed ? clrRed : clrLime);
      ChartRedraw(0);
     }
   void              OnChartEvent(const int id,const long &lparam,const double &dparam,const string &sparam)
     {
      if(id!=CHARTEVENT_OBJECT_CLICK || StringFind(sparam,m_prefix+"_B")!=0)
         return;
      string key=StringSubstr(sparam,StringLen(m_prefix)+2);
      if(key=="K")
        {
         m_killed=!m_killed;
         Status(m_killed ? "Kill switch engaged: new entries stopped" : "Kill switch released: entries allowed");
        }
      else
        {
         m_tab=(int)StringToInteger(key);
         m_tiled=false;
        }
      ObjectSetInteger(0,sparam,OBJPROP_STATE,false);
      OnTimer();
     }
  };
