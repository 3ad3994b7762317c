#!/usr/bin/env python3
"""Stand-in for the three GST e-invoice providers' web APIs (they cannot be reached from here).
It does a provider's work on each request: checks the headers and the document, computes the IRN
(lowercase hex SHA-256 of seller GSTIN + financial year + document type + document number),
numbers the acknowledgements, signs invoice and QR payloads with a local HMAC-SHA256 key, refuses
an IRN it has issued before (2150, Duplicate IRN), and answers in each provider's shape:
  PUT  /v2/eInvoice/generate                          default provider (JSON array in and out)
  POST /api/integration/einvoices/v1.01/sales/save    SuperTax ({"invoices": [...]})
  POST /einvoice/api/v1/generateirn                   GSTCafe (one document)
Issued IRNs and the counter live in STATE.json; every request and answer is appended to LOG.
Usage: provider_server.py PORT STATE.json LOG.txt"""
import base64, datetime, hashlib, hmac, json, sys, threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

PORT, STATE, LOG = int(sys.argv[1]), sys.argv[2], sys.argv[3]
KEY = b'local-provider-stand-in-key'
lock = threading.Lock()


class Refused(Exception):
    def __init__(self, code, message, issued=None):
        super().__init__(message)
        self.code, self.message, self.issued = code, message, issued


def b64(data):
    return base64.urlsafe_b64encode(data).rstrip(b'=').decode()


def sign(payload):
    head = b64(json.dumps({'alg': 'HS256', 'typ': 'JWT'}).encode()) + '.' + b64(json.dumps({'data': payload}).encode())
    return head + '.' + b64(hmac.new(KEY, head.encode(), hashlib.sha256).digest())


def financial_year(date):
    for fmt in ('%Y-%m-%d', '%d/%m/%Y', '%d-%m-%Y'):
        try:
            d = datetime.datetime.strptime(date, fmt)
            break
        except ValueError:
            continue
    else:
        raise Refused('2231', 'Invalid document date ' + date)
    start = d.year if d.month >= 4 else d.year - 1
    return '%d-%02d' % (start, (start + 1) % 100)


def number(v):
    try:
        return float(v)
    except (TypeError, ValueError):
        return 0.0


def register(gstin_header, seller, buyer, supply_type, typ, no, date, items, item_total, invoice_total):
    """Checks one document and issues its IRN, or raises Refused."""
    if not supply_type:
        raise Refused('2172', 'Supply type is missing')
    if typ not in ('INV', 'CRN', 'DBN'):
        raise Refused('2173', 'Invalid document type ' + str(typ))
    if not no or not date:
        raise Refused('2174', 'Document number and date are required')
    for name, g in (('Seller', seller), ('Buyer', buyer)):
        if len(g or '') != 15:
            raise Refused('2175', name + ' GSTIN must be 15 characters')
    if gstin_header != seller:
        raise Refused('2176', 'GSTIN in the header does not match the seller GSTIN')
    if not items:
        raise Refused('2177', 'Item list is empty')
    if abs(sum(number(i.get(item_total)) for i in items) - number(invoice_total)) > 1.00:
        raise Refused('2178', 'Total of item values does not match the invoice value')
    irn = hashlib.sha256((seller + financial_year(date) + typ + no).encode()).hexdigest()
    with lock:
        try:
            with open(STATE) as f:
                state = json.load(f)
        except (OSError, ValueError):
            state = {'counter': 0, 'issued': {}}
        if irn in state['issued']:
            raise Refused('2150', 'Duplicate IRN', dict(state['issued'][irn], Irn=irn))
        state['counter'] += 1
        issued = {'AckNo': str(112610000000000 + state['counter']),
                  'AckDt': datetime.datetime.now().strftime('%Y-%m-%d %H:%M:%S')}
        state['issued'][irn] = issued
        with open(STATE, 'w') as f:
            json.dump(state, f)
    doc = {'SellerGstin': seller, 'BuyerGstin': buyer, 'DocNo': no, 'DocTyp': typ, 'DocDt': date,
           'TotInvVal': invoice_total, 'ItemCnt': len(items), 'Irn': irn, 'IrnDt': issued['AckDt']}
    return dict(issued, Irn=irn, SignedInvoice=sign(dict(doc, AckNo=issued['AckNo'])), SignedQRCode=sign(doc))


def default_provider(headers, body):
    if not headers.get('x-cleartax-auth-token'):
        return 401, {'error_message': 'Missing auth token'}
    if not isinstance(body, list):
        return 400, {'error_message': 'Body must be a JSON array of transactions'}
    out = []
    for t in body:
        tx = t.get('transaction') or {}
        doc, seller, buyer = tx.get('DocDtls') or {}, tx.get('SellerDtls') or {}, tx.get('BuyerDtls') or {}
        try:
            r = register(headers.get('gstin'), seller.get('Gstin'), buyer.get('Gstin'), (tx.get('TranDtls') or {}).get('SupTyp'),
                         doc.get('Typ'), doc.get('No'), doc.get('Dt'), tx.get('ItemList'), 'TotItemVal', (tx.get('ValDtls') or {}).get('TotInvVal'))
            gov = {'Success': 'Y', 'AckNo': r['AckNo'], 'AckDt': r['AckDt'], 'Irn': r['Irn'],
                   'SignedInvoice': r['SignedInvoice'], 'SignedQRCode': r['SignedQRCode']}
            status = 'IRN_GENERATED'
        except Refused as e:
            gov, status = {'Success': 'N', 'ErrorDetails': [{'error_code': e.code, 'error_message': e.message}]}, 'IRN_FAILED'
        out.append({'transaction_id': t.get('transaction_id'), 'document_status': status, 'govt_response': gov})
    return 200, out


def supertax(headers, body):
    if not headers.get('key'):
        return 401, {'message': 'Missing key'}
    if not isinstance(body, dict) or not isinstance(body.get('invoices'), list):
        return 400, {'message': 'Body must hold an invoices array'}
    out = []
    for d in body['invoices']:
        doc, seller, buyer = d.get('DocDtls') or {}, d.get('SellerDtls') or {}, d.get('BuyerDtls') or {}
        try:
            r = register(headers.get('gstin'), seller.get('Gstin'), buyer.get('Gstin'), (d.get('TranDtls') or {}).get('SupTyp'),
                         doc.get('Typ'), doc.get('No'), doc.get('Dt'), d.get('ItemList'), 'TotItemVal', (d.get('ValDtls') or {}).get('TotInvVal'))
            out.append({'CustDocNo': d.get('CustDocNo'), 'Success': True, 'Status': 'REGISTERED', 'AckNo': r['AckNo'],
                        'AckDate': r['AckDt'], 'Irn': r['Irn'], 'SignedQRCode': r['SignedQRCode'], 'Messages': ''})
        except Refused as e:
            out.append({'CustDocNo': d.get('CustDocNo'), 'Success': False, 'Status': 'ERROR', 'Messages': e.code + ': ' + e.message})
    return 200, {'invoices': out}


def gstcafe(headers, body):
    if not all(headers.get(h) for h in ('username', 'password', 'apiid', 'apisecret', 'customerid')):
        return 401, {'status_cd': '0', 'Error': [{'ErrorCode': '401', 'ErrorMessage': 'Missing credentials'}]}
    if not isinstance(body, dict):
        return 400, {'status_cd': '0', 'Error': [{'ErrorCode': '400', 'ErrorMessage': 'Body must be one document'}]}
    seller, buyer = body.get('SupplierDetails') or {}, body.get('BuyerDetails') or {}
    try:
        r = register(headers.get('gstin'), seller.get('Gstin'), buyer.get('Gstin'), (body.get('TransactionDetails') or {}).get('SupplyType'),
                     body.get('DocumentType'), body.get('DocumentNumber'), body.get('DocumentDate'), body.get('ItemDetails'),
                     'TotItemVal', (body.get('ValueDetails') or {}).get('TotalInvoiceValue'))
    except Refused as e:
        out = {'status_cd': '0', 'Error': [{'ErrorCode': e.code, 'ErrorMessage':
               ('Error from IRP ' if e.issued else '') + e.message}]}
        if e.issued:
            out['infodtls'] = [{'InfCd': 'DUPIRN', 'Desc': e.issued}]
        return 200, out
    return 200, {'status_cd': '1', 'response_data': {
        'AckNo': r['AckNo'], 'AckDt': r['AckDt'], 'Irn': r['Irn'], 'SignedInvoice': r['SignedInvoice'],
        'SignedQrCode': r['SignedQRCode'], 'Status': 'ACT', 'ExtractedSignedInvoiceData': {'DocDtls': {
            'Typ': body.get('DocumentType'), 'No': body.get('DocumentNumber'), 'Dt': body.get('DocumentDate')}}}}


ROUTES = {('PUT', '/v2/eInvoice/generate'): default_provider,
          ('POST', '/api/integration/einvoices/v1.01/sales/save'): supertax,
          ('POST', '/einvoice/api/v1/generateirn'): gstcafe}


class Handler(BaseHTTPRequestHandler):
    def serve(self):
        text = self.rfile.read(int(self.headers.get('Content-Length') or 0)).decode('utf-8')
        route = ROUTES.get((self.command, self.path))
        headers = {k.lower(): v for k, v in self.headers.items()}
        if route is None:
            status, out = 404, {'message': 'No such route'}
        else:
            try:
                body = json.loads(text)
            except ValueError:
                body = None
            status, out = route(headers, body) if body is not None else (400, {'message': 'Body is not JSON'})
        answer = json.dumps(out)
        with lock, open(LOG, 'a', encoding='utf-8') as f:
            f.write('---- %s %s gstin=%s\n%s\n---- answer %d\n%s\n' % (self.command, self.path, headers.get('gstin'), text, status, answer))
        data = answer.encode()
        self.send_response(status)
        self.send_header('Content-Type', 'application/json')
        self.send_header('Content-Length', str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    do_PUT = do_POST = serve

    def log_message(self, *args):
        pass


if __name__ == '__main__':
    ThreadingHTTPServer(('127.0.0.1', PORT), Handler).serve_forever()
