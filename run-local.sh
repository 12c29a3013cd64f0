#!/usr/bin/env bash
# Starts the exchange and cloud stand-ins from stubs/ and then the host, every outside host pointed
# at the stand-ins. Ports: host 5100, exchange stand-in 5101, cloud stand-in 5102.
set -euo pipefail
cd "$(dirname "$0")"
EX=http://127.0.0.1:5101 WS=ws://127.0.0.1:5101
dotnet build Dalnono.slnx -v q -nologo
dotnet run --no-build --project stubs/ExchangeStandIn --urls $EX & EXCHANGE=$!
dotnet run --no-build --project stubs/CloudStandIn --urls http://127.0.0.1:5102 & CLOUD=$!
trap 'kill $EXCHANGE $CLOUD 2>/dev/null' EXIT
export LOCAL_API_TOKEN=${LOCAL_API_TOKEN:-dev-local-token}
export DALNONO_APPDATA_DIR=${DALNONO_APPDATA_DIR:-$PWD/.local/appdata} DALNONO_MARKET_DATA_DIR=${DALNONO_MARKET_DATA_DIR:-$PWD/.local/marketdata}
export DALNONO_LOG_DIR=${DALNONO_LOG_DIR:-$PWD/.local/logs} XDG_DATA_HOME=${XDG_DATA_HOME:-$PWD/.local/xdg}
mkdir -p "$XDG_DATA_HOME"  # LocalApplicationData reads as empty until this folder exists
export CloudServices__BaseUrl=http://127.0.0.1:5102 MarketData__Binance__ArchiveBaseUrl=$EX LiveTrading__Execution__Okx__BaseUrl=$EX
for name in BaseUrl FuturesBaseUrl SpotPublicRestBaseUrl SpotPrivateRestBaseUrl UsdmPublicRestBaseUrl UsdmPrivateRestBaseUrl CoinmPublicRestBaseUrl CoinmPrivateRestBaseUrl; do
  export LiveTrading__Execution__Binance__$name=$EX
done
for name in SpotPublicWsBaseUrl SpotPrivateWsBaseUrl UsdmPublicWsBaseUrl UsdmPrivateWsBaseUrl CoinmPublicWsBaseUrl CoinmPrivateWsBaseUrl; do
  export LiveTrading__Execution__Binance__$name=$WS
done
for channel in Public Private Business; do
  lower=$(echo $channel | tr '[:upper:]' '[:lower:]')
  export LiveTrading__Execution__Okx__${channel}WebSocketUrl=$WS/ws/v5/$lower LiveTrading__Execution__Okx__Demo${channel}WebSocketUrl=$WS/ws/v5/$lower
done
dotnet run --no-build --project Dalnono.Host --urls http://127.0.0.1:5100
